/*
 * Holds the instrument, calibration and output-size parameters that HolographicReconstructor
 * copies into each native reconstruction request.
 */
using RENRIVAN.Common;
using System;

namespace RENRIVAN.Reconstruction
{
    public struct HolographicReconstructSettings : ICloneable
    {
        /// <summary>
        /// MemberwiseClone on the boxed struct returns a shallow copy typed as object, which
        /// callers must unbox.
        /// </summary>
        public object Clone()
        {
            return this.MemberwiseClone();
        }

        public ProductCodes ProductCode { get; set; }
        public double CameraPixelSize { get; set; }
        public double LaserWavelengthUm { get; set; }
        public int LensMagnification { get; set; }
        public double HologramUmPerPixel { get; set; }
        /// <summary>
        /// Kept as a field so that GetDefaultSettings can assign its members in place on a local
        /// copy.
        /// </summary>
        public HolographicCalibration Calibration;
        public ReconstructionType ReconstructionType { get; set; }
        public int ReconstructionWidth { get; set; }
        public int ReconstructionHeight { get; set; }
        public double ReconstructionRelativeCutSize { get; set; }
        public string BackgroundHologramPath { get; set; }
        /// <summary>
        /// Stored with the hologram as its wavelength matching.
        /// </summary>
        public double WavelengthScaleFactor { get; set; }
    }
}
