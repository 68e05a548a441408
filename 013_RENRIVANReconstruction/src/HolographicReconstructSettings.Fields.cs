/*
 * Groups the settings one holographic reconstruction needs (product code, method, output size, cut
 * size, optical values, calibration and background hologram path) as plain public fields with no
 * behaviour of their own.
 */
using RENRIVAN.Common;

namespace RENRIVAN.Reconstruction
{
    public struct HolographicReconstructSettings
    {
        public ProductCodes ProductCode;

        public ReconstructionType ReconstructionType;

        public int ReconstructionWidth;

        public int ReconstructionHeight;
        
        public double ReconstructionRelativeCutSize;

        public double LaserWavelengthUm;

        public double CameraPixelSize;

        public int LensMagnification;

        public double HologramUmPerPixel;

        public HolographicCalibration Calibration;

        public string BackgroundHologramPath;
    }
}
