/*
 * Helpers for WPF imaging: building a 256-entry palette by linear interpolation between positioned
 * colors, working out the size of a sampled sub-rectangle, and copying a rectangle of a bitmap
 * into a new bitmap.
 */
using System.Collections.Generic;
using RENRIVAN.ImageProcessing;
using System.Windows;
using RENRIVAN.Common;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RENRIVAN.ImageApplications.Utils
{
    public partial class GraphicsTools
    {
        public static BitmapPalette PaletteItemsToBitmapPalette(List<PaletteItem> paletteItems)
        {
            // A null list or fewer than two items falls back to the 256-level grey palette.
            if (paletteItems != null && paletteItems.Count >= 2)
            {
                // Entries no segment covers keep the default Color, which is all zero, including
                // alpha.
                Color[] colors = new Color[256];
                for (int ip = 0; ip < paletteItems.Count - 1; ip++)
                {
                    PaletteItem item0 = paletteItems[ip]; 
                    PaletteItem item1 = paletteItems[ip + 1];
                    int i0 = item0.Position, i1 = item1.Position;
                    int w = i1 - i0;
                    // Segments with zero or negative width are skipped, so items are expected in
                    // ascending position order.
                    if (w > 0)
                    {
                        byte start_r = item0.R, start_g = item0.G, start_b = item0.B;
                        float iw = 1.0f / w;
                        float dr = (item1.R - start_r) * iw;
                        float dg = (item1.G - start_g) * iw;
                        float db = (item1.B - start_b) * iw;
                        // Fills i0 up to i1 - 1; i1 itself comes from the next segment or from the
                        // final entry below. With items at 0 (R = 0) and 255 (R = 255), dr = 1 and
                        // entry 100 gets R = 100.
                        for (int i = 0; i < w; i++)
                        {
                            int p = i0 + i;
                            if (p < 256)
                                colors[p] = Color.FromArgb(0xff, (byte)(((int)((float)((int)(i * dr)) + start_r)) & 0xff), (byte)(((int)((float)((int)(i * dg)) + start_g)) & 0xff), (byte)(((int)((float)((int)(i * db)) + start_b)) & 0xff));
                        }
                    }
                }
                {
                    PaletteItem item = paletteItems[paletteItems.Count - 1];
                    Color c = Color.FromArgb(0xff, item.R, item.G, item.B);
                    // Entry 255 always takes the last item's color, whatever that item's position.
                    colors[255] = c;            
                }
            
                return new BitmapPalette(new List<Color>(colors));
            }

            return BitmapPalettes.Gray256;
        }

        public static IntSize SampleImageSize(int srcWidth, int srcHeight, IntRect srcRect, int sampling)
        {
            // A sampling below 1 is treated as 1.
            sampling = sampling >= 1 ? sampling : 1;
            if (srcRect.x < 0)
                srcRect.x = 0;
            if (srcRect.y < 0)
                srcRect.y = 0;
            // Clamps the origin to 0, then trims width and height so the rectangle ends inside the
            // image.
            int srcx = (int)srcRect.x;
            if (srcRect.width + srcx > srcWidth)
                srcRect.width = srcWidth - srcx;
            int srcy = srcRect.y;
            if (srcRect.height + srcy > srcHeight)
                srcRect.height = srcHeight - srcy;

            int sub = sampling - 1;
            // Ceiling division: a width of 10 with sampling 3 gives (10 + 2) / 3 = 4.
            IntSize dstSize = new IntSize((srcRect.width + sub) / sampling, (srcRect.height + sub) / sampling);

            return dstSize;
        }

        public static BitmapSource GetBitmapPart(BitmapSource source, Int32Rect part)
        {
            if (source == null)
                return null;

            // Only rectangles with positive size lying fully inside the image are copied; anything
            // else returns null.
            if (part.X >= 0 && part.Y >= 0 && part.Width > 0 && part.Height > 0 && part.X + part.Width <= source.PixelWidth && part.Y + part.Height <= source.PixelHeight)
            {
                int bytes = source.Format.BitsPerPixel / 8;
                byte[] pixels = new byte[part.Width * part.Height * bytes];
                // The stride is the part width times bytes per pixel, since the buffer holds only
                // the part.
                source.CopyPixels(part, pixels, part.Width * bytes, 0);
                // The new bitmap keeps the source's DPI, pixel format and palette, and holds its
                // own copy of the pixels.
                WriteableBitmap b = new WriteableBitmap(part.Width, part.Height, source.DpiX, source.DpiY, source.Format, source.Palette);
                b.WritePixels(new Int32Rect(0, 0, part.Width, part.Height), pixels, part.Width * bytes, 0);

                return b;
            }

            return null;
        }
    }
}
