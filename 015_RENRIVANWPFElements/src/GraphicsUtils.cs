using System;
using System.Windows;

namespace RENRIVAN.WPFElements
{
    /// <summary>
    /// Size and number arithmetic for drawing and zooming.
    /// </summary>
    public static class GraphicsUtils
    {
        /// <summary>
        /// The uniform scale that makes size fit inside containerSize, keeping its aspect ratio.
        /// Example: 400 x 200 in 200 x 200 gives 0.5. An infinite container side does not limit
        /// the scale.
        /// </summary>
        public static double ScaleToFit(Size size, Size containerSize)
        {
            return Math.Min(containerSize.Width / size.Width, containerSize.Height / size.Height);
        }

        /// <summary>
        /// True when a and b differ by less than 1 / denominatorPrecision; with 10000000 the
        /// tolerance is 0.0000001.
        /// </summary>
        public static bool HasMinimalDifference(double a, double b, int denominatorPrecision)
        {
            return Math.Abs(a - b) < 1.0 / denominatorPrecision;
        }
    }
}
