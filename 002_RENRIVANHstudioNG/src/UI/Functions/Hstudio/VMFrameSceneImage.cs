/*
 * View model for one scene tile that wraps a ChannelImage. Display switches such as visibility,
 * opacity, palette use, colour bounds and height live only here. Colour range, palette, XY scale
 * and Z scale are copied from the channel image when it is assigned, and later edits stay in this
 * object. Histogram values are read live from the channel image. GetPixelValuesAlongLine samples
 * the float pixel data along a straight line.
 */
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.ImageApplications.Utils;
using RENRIVAN.UIBase;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media.Imaging;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class VMFrameSceneImage : VMBase
    {
        // core data

        private bool mIsVisible = true;
        public bool Visible
        {
            get { return mIsVisible; }
            set
            {
                mIsVisible = value;
                NotifyPropertyChanged("Visible");
            }
        }

        public double mOpacity = 1;
        public double Opacity
        {
            get { return mOpacity; }
            set
            {
                mOpacity = value;
                NotifyPropertyChanged("Opacity");
            }
        }

        public bool mUsePalette = false;
        public bool UsePalette
        {
            get { return mUsePalette; }
            set
            {
                mUsePalette = value;
                NotifyPropertyChanged("UsePalette");
            }
        }

        public bool mUseColorBounds = false;
        public bool UseColorBounds
        {
            get { return mUseColorBounds; }
            set
            {
                mUseColorBounds = value;
                NotifyPropertyChanged("UseColorBounds");
            }
        }

        public bool mHasHeight = false;
        public bool HasHeight
        {
            get { return mHasHeight; }
            set
            {
                mHasHeight = value;
                NotifyPropertyChanged("HasHeight");
            }
        }

        // channel reference

        ChannelImage mChannelImage;
        /// <summary>
        /// Announces the histogram properties and copies the colour, palette and scale values. The
        /// setter reads from the new value, so it must not be null.
        /// </summary>
        public ChannelImage ChannelImage
        {
            get { return mChannelImage; }
            set
            {
                mChannelImage = value;
                NotifyPropertyChanged("Histogram");
                NotifyPropertyChanged("HistogramMin");
                NotifyPropertyChanged("HistogramMax");
                ColorRangeMax = mChannelImage.ColorRangeMax;
                ColorRangeMin = mChannelImage.ColorRangeMin;
                PaletteItems = mChannelImage.PaletteItems;
                XYscaleUmPerPixel = mChannelImage.XYscaleUmPerPixel;
                ZscaleUmPerPixelValue = mChannelImage.ZscaleUmPerPixelValue;
                NotifyPropertyChanged("ChannelImage");
            }
        }

        // copied values

        float mColorRangeMax;
        /// <summary>
        /// Copied value. The scene's coloring properties read and write this, not the channel
        /// image.
        /// </summary>
        public float ColorRangeMax
        {
            get { return mColorRangeMax; }
            set
            {
                mColorRangeMax = value;
                NotifyPropertyChanged("ColorRangeMax");
            }
        }

        float mColorRangeMin;
        public float ColorRangeMin
        {
            get { return mColorRangeMin; }
            set
            {
                mColorRangeMin = value;
                NotifyPropertyChanged("ColorRangeMin");
            }
        }

        List<Common.PaletteItem> mPaletteItems;
        public List<Common.PaletteItem> PaletteItems
        {
            get { return mPaletteItems; }
            set
            {
                mPaletteItems = value;
                // Palette is derived from PaletteItems, so both are announced.
                NotifyPropertyChanged("Palette");
                NotifyPropertyChanged("PaletteItems");
            }
        }
        /// <summary>
        /// Converted again on every read.
        /// </summary>
        public System.Windows.Media.Imaging.BitmapPalette Palette
        { get { return GraphicsTools.PaletteItemsToBitmapPalette(mPaletteItems); } }



        double mXYscaleUmPerPixel;
        public double XYscaleUmPerPixel
        {
            get { return mXYscaleUmPerPixel; }
            set
            {
                mXYscaleUmPerPixel = value;
                NotifyPropertyChanged("XYscaleUmPerPixel");
            }
        }

        double mZscaleUmPerPixelValue;
        public double ZscaleUmPerPixelValue
        {
            get { return mZscaleUmPerPixelValue; }
            set
            {
                mZscaleUmPerPixelValue = value;
                NotifyPropertyChanged("ZscaleUmPerPixelValue");
            }
        }

        // histogram

        public uint[] Histogram
        {
            get
            {
                // Copies the channel's int bins into a new uint array on every read; for example,
                // {3, 0, 7} becomes {3u, 0u, 7u}.
                return mChannelImage.Histogram.Select<int, uint>(i => (uint)i).ToArray();
            }
        }

        public float HistogramMin
        {
            get { return mChannelImage.MinValue; }
        }

        public float HistogramMax
        {
            get { return mChannelImage.MaxValue; }
        }


        #region Construction

        /// <summary>
        /// Requires a non-null channel image, because the ChannelImage setter reads from it.
        /// </summary>
        public VMFrameSceneImage(ChannelImage channelImage)
        {
            ChannelImage = channelImage;
            ColorRangeMax = mChannelImage.ColorRangeMax;
            ColorRangeMin = mChannelImage.ColorRangeMin;
            PaletteItems = mChannelImage.PaletteItems;
            XYscaleUmPerPixel = mChannelImage.XYscaleUmPerPixel;
            ZscaleUmPerPixelValue = mChannelImage.ZscaleUmPerPixelValue;
        }

        /// <summary>
        /// Disposes the wrapped channel image, so the tile owns it.
        /// </summary>
        public void Dispose()
        {
            ChannelImage.Dispose();
        }

        #endregion

        /// <summary>
        /// Returns one value for each Bresenham step from (X0,Y0) to (X1,Y1), both ends included.
        /// If the image is not float, an end point is outside the image, or the data is not valid,
        /// the same number of zeros is returned. For example, (0,0) to (3,1) visits (0,0), (1,0),
        /// (2,1) and (3,1), which gives 4 values.
        /// </summary>
        unsafe public List<float> GetPixelValuesAlongLine(int X0, int Y0, int X1, int Y1)
        {
            var values = new List<float>();

#region get the pixel data

            ImageData data = null;
            int xOffset = 0;
            int yOffset = 0;
            float* dataPointer = null;
            if (mChannelImage.Format == ChannelImage.Formats.Float &&
                X0 >= 0 && X0 < mChannelImage.Width && Y0 >= 0 && Y0 < mChannelImage.Height &&
                X1 >= 0 && X1 < mChannelImage.Width && Y1 >= 0 && Y1 < mChannelImage.Height)
            {
                // Only the bounding rectangle of the line is fetched here, so indices are shifted
                // by its top-left corner. For example, (5,8) to (2,3) fetches a 4×6 rectangle at
                // offset (2,3).
                if (mChannelImage.SupportsSplit)
                {
                    xOffset = Math.Min(X0, X1);
                    yOffset = Math.Min(Y0, Y1);
                    data = mChannelImage.GetData(new Int32Rect(xOffset, yOffset, Math.Abs(X1 - X0) + 1, Math.Abs(Y1 - Y0) + 1));
                }
                else
                {
                    // The whole image is fetched, and the offsets stay 0.
                    data = mChannelImage.GetData();
                }
                // The pointer stays null unless the data holds valid unmanaged memory, and then
                // zeros are emitted.
                if (data != null && data.ValidUnmanaged)
                    dataPointer = (float*)data.Data.ToPointer();
            }

            #endregion

            #region bresenham-algo

            int dx = Math.Abs(X1 - X0);
            int dy = Math.Abs(Y1 - Y0);
            int sx = (X0 < X1) ? 1 : -1;
            int sy = (Y0 < Y1) ? 1 : -1;
            // err tracks the accumulated deviation from the ideal line. Comparing 2*err with -dy
            // and dx decides whether X, Y or both step.
            int err = dx - dy;
            while (true)
            {
                // The index is the row times DataRowStridePixels plus the column, both relative to
                // the fetched rectangle.
                if (dataPointer != null)
                    values.Add(dataPointer[(Y0 - yOffset) * data.DataRowStridePixels + X0 - xOffset]);
                else
                    values.Add(0);
                // The check comes after the value is added, so the end point is included and a
                // line of length zero gives one value.
                if (X0 == X1 && Y0 == Y1) break;
                int e2 = 2 * err;
                if (e2 > -dy)
                {
                    err -= dy;
                    X0 += sx;
                }
                if (e2 < dx)
                {
                    err += dx;
                    Y0 += sy;
                }
            }

            #endregion

            // The data is released only after every read through the pointer is done.
            if (data != null)
                data.Dispose();
            return values;
        }


   }
}
