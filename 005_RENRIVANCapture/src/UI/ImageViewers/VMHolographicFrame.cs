using System;
using RENRIVAN.Common;

namespace RENRIVAN.Capture.UI.ImageViewers
{
    /// <summary>
    /// One frame of a holographic feed as the views show it: the image with its value range,
    /// histogram and scales.
    /// </summary>
    public class VMHolographicFrame
    {
        public IImageSource Image { get; set; }

        public DateTime Timestamp { get; set; }

        public int[] Histogram { get; set; }

        public float MinValue { get; set; }

        public float MaxValue { get; set; }

        public double XYscaleUmPerPixel { get; set; }

        /// <summary>
        /// Height in um per unit of phase; 0 when the refractive indices of object and medium are
        /// equal.
        /// </summary>
        public double ZscaleUmPerPixelValue { get; set; }

        /// <summary>
        /// Focal distance the autofocus found for this frame, in um.
        /// </summary>
        public double FrameAFFocalDistanceUm { get; set; }
    }
}
