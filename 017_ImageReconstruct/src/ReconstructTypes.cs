using System;

namespace RENRIVAN.ImageReconstruct
{
    /// <summary>
    /// A view of an unmanaged buffer: hologram matrices hold one byte per pixel, prepared matrices
    /// two floats (real, imaginary) per pixel and result matrices one float per pixel. The buffer
    /// belongs to the caller.
    /// </summary>
    public class Matrix
    {
        public int Width;
        public int Height;
        public IntPtr pData;
    }

    /// <summary>
    /// Debug switches handed through the parameter objects.
    /// </summary>
    public class DebugParameters
    {
    }

    /// <summary>
    /// How Prepare cuts the first diffraction order out of the hologram spectrum. Positions are
    /// relative to the centred spectrum, 0.5 being the zero order.
    /// </summary>
    public class FFTFilterParams
    {
        /// <summary>Width in hologram pixels of the smooth fall-off applied to the hologram borders.</summary>
        public int edgeSmoothSize;
        /// <summary>Radius of the order filter as a part of a quarter of the spectrum size.</summary>
        public double filtrationFactor;
        /// <summary>Width of the soft border of the order filter as a part of the spectrum width.</summary>
        public double filtrationBorderFactor;
        /// <summary>Spectrum quadrant of the order: 1 low x low y, 2 high x low y, 3 low x high y, 4 high x high y.</summary>
        public int quadrant;
        public double relativeImageCenterX;
        public double relativeImageCenterY;
        public bool useDebug;
        public DebugParameters debugParameters;
    }

    /// <summary>
    /// Optics and focus settings of a reconstruction. Distances and sizes are in microns, the Fresnel
    /// focal distances in units of 100 microns (Reconstruct.FresnelUnitUm).
    /// </summary>
    public class ReconstructionBuildParams
    {
        public bool autoFocus;
        public AutoFocusTypes autoFocusType;
        public double focalDistance;
        public double focalDistanceRangeLow;
        public double focalDistanceRangeHigh;
        public double reconstructionMagnification;
        public double sensorSizeXUm;
        public double sensorSizeYUm;
        public double hologramUmPerPixel;
        public double lensMagnification;
        public double hologramImageMinSizeFocalDistance;
        public double hologramImageMaxSizeFocalDistance;
        public double hologramLaserWaveLength;
        public double relativeCutSize;
        public double relativeImageCenterX;
        public double relativeImageCenterY;
        public bool horizontalFlip;
        public bool invertResult;
        public bool useDebug;
        public DebugParameters debugParameters;
    }

    /// <summary>
    /// Which matrix a reconstruction writes out, which value of it and on which scale.
    /// </summary>
    public class OutputMatrixSelection
    {
        public OutputMatrixTypes outputMatrixType;
        public OutputValueTypes outputValueType;
        public OutputScaleTypes outputScaleType;
    }

    /// <summary>
    /// The focal distance a reconstruction used (found by autofocus or given) and the size of a
    /// result pixel in the sample.
    /// </summary>
    public class ReconstructionResult
    {
        public double focalDistance;
        public double micronsPerPixel;
    }

    /// <summary>
    /// The distance the last autofocus chose and the focus measure it had there.
    /// </summary>
    public class AutoFocusResult
    {
        public double focalDistance;
        public double focusValue;
    }

    public class MeasureAbberationResult
    {
    }
}
