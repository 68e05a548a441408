/*
 * Renders a 256-bin histogram as a 256x256 Indexed8 bitmap that uses a palette built from
 * paletteItems. Bin counts are scaled to bar heights of 0 to 250, and each bin is drawn as one row
 * of the back buffer. A 270-degree rotation then turns those rows into upright bars. Null is
 * returned for a null palette list, a null histogram or any exception.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Collections.Generic;
using RENRIVAN.Common;
using System.Linq;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public static class Histogram
    {
        #region Fields
        /// <summary>
        /// Number of extra index-0 pixels drawn above each bar after the first one, so a value of 3
        /// gives a cap 4 pixels thick.
        /// </summary>
        public const int lineThickness = 3;
        #endregion

        #region Public Method:
        /// <summary>
        /// Draw a bitmap for histogram display. From 0-256
        /// </summary>
        public static unsafe BitmapSource DrawHistogram(uint[] histogram, List<PaletteItem> paletteItems, double lowerbound, double upperbound, double phaseMatrixMinimumValue, double phaseMatrixMaximumValue)
        {
            try
            {
                if (paletteItems == null)
                    return null;

                int[] Histcnt = new int[256];
                if (histogram != null)
                {
                    //if the histogram is valid then convert it to 255 bit grayscale bitmap to display
                    #region Histogram convertion

                    double max = histogram.Max();

                    //Make a histogram that contains values between 0 and 250.  
                    for (int i = 0; i < 256; i++)
                    {
                        //Normalize each enteries from max to 0-250
                        double value = histogram[i];
                        if (value < 0)
                            Histcnt[i] = 0;
                        else
                        {
                            // Scales against the largest bin, so the tallest bar is 250 pixels and
                            // leaves headroom in the 256-pixel row; for example, 30 against a
                            // maximum of 60 gives 125.
                            double normalize = value / max * 250.0;
                            int normal = (int)normalize;

                            // Rounds half up: 124.5 becomes 125, while 0.4 drops to 0.
                            if ((normalize - normal) >= 0.5) normal++;

                            Histcnt[i] = normal;
                        }
                    }
                    #endregion
                    double dpi = 96;

                    // Each pixel is one byte that indexes the histogram palette; at width 256 each
                    // row is 256 bytes, which the i * 256 offset below relies on.
                    WriteableBitmap wb = new WriteableBitmap(256, 256, dpi, dpi, PixelFormats.Indexed8, Palette.CreateHistogramPalette(paletteItems));
                    wb.Lock();
                    byte* p = (byte*)wb.BackBuffer.ToPointer();

                    // Set while the pixels just written belong to a bar, so the first background
                    // pixel after it starts the cap.
                    bool previousBarWasWhite = false;
                    for (int i = 0; i < 256; i++)
                    {
                        // Row i of the unrotated bitmap holds bin i, and column j is the height
                        // along the bar.
                        int index = i * 256;
                        //Get the current value
                        int displayvalue = Histcnt[i];
                        // Maps bin i onto the data range; with a minimum of -1 and a maximum of 3,
                        // bin 128 gives 1.0, which is then compared against the bounds.
                        double displaypos = ((double)i) / 256.0 * (phaseMatrixMaximumValue - (phaseMatrixMinimumValue)) + (phaseMatrixMinimumValue);

                        // Bins outside the bounds draw their bar with index 255, the same index
                        // used for the background.
                        if (displaypos < lowerbound || displaypos > upperbound)
                        {
                            int counter = 0;
                            for (int j = 0; j < 256; j++)
                            {
                                // Pixels 0 through displayvalue form the bar, and everything above
                                // it is background apart from the cap.
                                if (j > displayvalue)
                                {
                                    if (previousBarWasWhite)
                                    {
                                        // The first background pixel above a bar gets index 0 and
                                        // sets the counter for lineThickness more.
                                        p[j + index] = (byte)0;
                                        previousBarWasWhite = false;
                                        counter = lineThickness;
                                    }
                                    else
                                    {
                                        if (counter > 0)
                                        {
                                            p[j + index] = (byte)0;
                                            counter--;

                                        }
                                        else p[j + index] = (byte)255;
                                    }
                                }
                                else
                                {
                                    p[j + index] = (byte)255;
                                    previousBarWasWhite = true;
                                }
                            }
                        }
                        else
                        {
                            int counter = 0;
                            for (int j = 0; j < 256; j++)
                            {
                                if (j > displayvalue)
                                {
                                    if (previousBarWasWhite)
                                    {
                                        p[j + index] = (byte)0;
                                        counter = lineThickness;
                                        previousBarWasWhite = false;
                                    }
                                    else
                                    {
                                        if (counter > 0)
                                        {
                                            p[j + index] = (byte)0;
                                            counter--;
                                        }
                                        else
                                            p[j + index] = (byte)255;
                                    }

                                }
                                else
                                {
                                    // The value's position within the bounds picks the palette
                                    // entry: with bounds 0 and 10, a value of 5 gives index 128.
                                    int paletteIndex = (int)(256 * ((displaypos - lowerbound) / (upperbound - lowerbound)));
                                    p[j + index] = (byte)paletteIndex;
                                    previousBarWasWhite = true;
                                }
                            }
                        }
                    }
                    // Marks the whole bitmap as changed so that WPF picks up the pointer writes
                    // when the buffer is unlocked.
                    wb.AddDirtyRect(new System.Windows.Int32Rect(0, 0, (int)wb.Width, (int)wb.Height));
                    wb.Unlock();
                    TransformedBitmap flippedBmp = new TransformedBitmap();
                    flippedBmp.BeginInit();
                    flippedBmp.Source = wb;
                    // Rotating 270 degrees clockwise moves row 0 to the left edge with pixel 0 at
                    // the bottom, so bins run left to right and bars rise from the bottom.
                    RotateTransform transform1 = new RotateTransform(270);
                    flippedBmp.Transform = transform1;
                    flippedBmp.EndInit();
                    return flippedBmp;
                }
                return null;
            }
            catch (Exception)
            {
                return null; 
            }
        }
        #endregion

    }
}
