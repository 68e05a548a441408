/*
 * Holds one hologram's calibration: image cut center, focal distances at maximum and minimum image
 * size, and the quadrant.
 */
namespace RENRIVAN.Reconstruction
{
    public struct HolographicCalibration
    {
        public float ImageCutCenterX;
        public float ImageCutCenterY;
        public double HologramImageMaxSizeFocalDistance;
        public double HologramImageMinSizeFocalDistance;

        public int Quadrant;
    }
}
