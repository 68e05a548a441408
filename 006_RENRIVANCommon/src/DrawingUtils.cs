/*
 * Builds a 256-entry palette in which pixel value i maps to green intensity i. Alpha can rise
 * smoothly with i, and value 255 can be marked red. The image is then rendered through that
 * palette as an overlay bitmap.
 */
using System.Linq;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System;

namespace RENRIVAN.Common
{
    public class DrawingUtils
    {
        public static WriteableBitmap GetOverlayBitmap(ImageData image, Color color, bool transparentBackground, bool showSaturatedPixels)
        {
            var overlayColors = new Color[256];

            for (int i = 255; i >= 0; i--)
            {
                byte a = 255; // alpha 0 = transparent, 255 = solid

                // this provides a smooth transition of the transparency mask
                // restrict values between 128 and 255 and determine how smooth the function is
                if (transparentBackground)
                {
                    double amplitude = 1.0f;
                    double center = -2.0f;
                    double slope = 35.0f;
                    // Logistic curve a = 255 / (1 + e^-((i-128)/35 + 2)). For example, i=0 gives
                    // about 40, i=128 about 224 and i=255 about 254, so dark pixels are mostly
                    // see-through.
                    a = (byte)(255.0f / (1 + Math.Exp(-amplitude * ((i - 128) / slope - center))));
                }

                overlayColors[i] = Color.FromArgb(a, 0x00, (byte)i, 0x00);
            }

            if (showSaturatedPixels)
            {
                // Set after the loop, so the opaque red replaces the green entry for fully
                // saturated pixels.
                overlayColors[255] = Color.FromArgb(255, 220, 0, 0);
            }

            var imageAsWriteableBitmap = (WriteableBitmap)image.ToBitmap(new BitmapPalette(overlayColors.ToList()));

            return imageAsWriteableBitmap;
        }
    }
}
