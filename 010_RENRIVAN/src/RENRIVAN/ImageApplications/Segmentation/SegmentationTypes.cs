using System;

namespace RENRIVAN.ImageApplications.Segmentation
{
    /// <summary>
    /// How the threshold mask is made. The value is stored as is in revision 2 settings. The
    /// names without the Thresh prefix are the ones the newer views use for the same methods;
    /// ThreshSimple is the manual (fixed level) threshold.
    /// </summary>
    public enum SegmentationThresholdMethod
    {
        ThreshManual = 0,
        ThreshOtsu = 1,
        ThreshOtsuBlock = 2,
        ThreshAdaptiveMean = 3,
        ThreshAdaptiveGaussian = 4,
        ThreshDoubleOtsu = 5,
        ThreshDoubleAdaptiveMean = 6,
        ThreshDoubleAdaptiveGaussian = 7,
        ThreshMinErrorI = 8,
        ThreshAdaptiveTopHat = 9,

        ThreshSimple = ThreshManual,
        Manual = ThreshManual,
        Otsu = ThreshOtsu,
        OtsuBlocks = ThreshOtsuBlock,
        AdaptiveMean = ThreshAdaptiveMean,
        AdaptiveGaussian = ThreshAdaptiveGaussian,
        DoubleOtsu = ThreshDoubleOtsu,
        DoubleAdaptiveMean = ThreshDoubleAdaptiveMean,
        DoubleAdaptiveGaussian = ThreshDoubleAdaptiveGaussian,
        MinikmumError = ThreshMinErrorI,
        AdaptiveTopHat = ThreshAdaptiveTopHat
    }

    /// <summary>
    /// Manual edits, replayed in order after the automatic steps. Parameters: x, y for the point
    /// steps; x, y, level for ManualFillThreshold; the outline x0, y0, x1, y1, ... for
    /// ManualDefineBoundary. The values 0 to 3 are the revision 1 stored codes. Add, Remove and
    /// Delete are the names the newer views use.
    /// </summary>
    public enum SegmentationManualStepType : byte
    {
        ManualAddMarker = 0,
        ManualDeleteMarker = 1,
        ManualDeleteObject = 2,
        ManualFillThreshold = 3,
        ManualDefineBoundary = 4,
        DefinedBoundaryGrow = 5,

        Add = ManualAddMarker,
        Remove = ManualDeleteMarker,
        Delete = ManualDeleteObject
    }

    /// <summary>
    /// Segmentation settings as revision 1 stored them (database columns).
    /// </summary>
    public struct StoredSegmentationSettingsR1
    {
        public int ThresholdMethod;
        public int ThresholdLevel;
        public int ThresholdMethodAdaptiveGaussian;
        public int MinObjectSize;
        public int CloseMarkers;
        public int PreSmooth;
        public byte[] ManualSteps;
    }

    /// <summary>
    /// Segmentation settings as revision 2 stores them (database columns and XML attributes).
    /// </summary>
    public struct StoredSegmentationSettingsR2
    {
        public int ThresholdMethod;
        public int ThresholdLevel;
        public int MinObjectSize;
        public int PreSmooth;
        public byte[] ManualSteps;
    }
}
