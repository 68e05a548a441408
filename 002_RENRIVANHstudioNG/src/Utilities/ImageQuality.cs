using System;
using System.Collections.Generic;
using RENRIVAN.ImageApplications.ImageQuality;

namespace RENRIVAN.HstudioNG.Utilities
{
    /// <summary>
    /// The quality of an image as stored with its frame. UNDEFINED (0) is also what a frame holds
    /// before its quality was calculated.
    /// </summary>
    public enum ImageQuality
    {
        UNDEFINED = 0,
        GOOD = 1,
        BAD = 2
    }

    /// <summary>
    /// The groups of image quality features.
    /// </summary>
    public enum QualityMeasure
    {
        PhaseMean,
        PhaseGradMean,
        PhaseStdDev,
        PhaseGradStdDev,
        PhaseHist,
        PhaseGradientHist,
        TextureFeatures,
        OpeningFeatures,
        PatternFeatures
    }

    /// <summary>
    /// The image quality features of a frame, by group. Each Range is (start index, count) of the
    /// group in the feature list that ImageQualityCalculator makes.
    /// </summary>
    public class QualityFeatures
    {
        public static readonly Tuple<int, int> RangeAvgImageFeatures = Tuple.Create(0, 1);
        public static readonly Tuple<int, int> RangeAvgGradFeatures = Tuple.Create(1, 1);
        public static readonly Tuple<int, int> RangeStdDevImageFeatures = Tuple.Create(2, 1);
        public static readonly Tuple<int, int> RangeStdDevGradFeatures = Tuple.Create(3, 1);
        public static readonly Tuple<int, int> RangeHistogramImageFeatures = Tuple.Create(4, ImageQualityCalculator.HistogramBins);
        public static readonly Tuple<int, int> RangeHistogramGradFeatures = Tuple.Create(4 + ImageQualityCalculator.HistogramBins, ImageQualityCalculator.HistogramBins);
        public static readonly Tuple<int, int> RangeTextureFeatures = Tuple.Create(4 + 2 * ImageQualityCalculator.HistogramBins, 10);
        public static readonly Tuple<int, int> RangeOpeningFeatures = Tuple.Create(14 + 2 * ImageQualityCalculator.HistogramBins, ImageQualityCalculator.OpeningSizes.Length);
        public static readonly Tuple<int, int> RangePatternFeatures = Tuple.Create(14 + 2 * ImageQualityCalculator.HistogramBins + ImageQualityCalculator.OpeningSizes.Length, ImageQualityCalculator.PatternFeatureCount);

        private readonly Dictionary<QualityMeasure, List<float>> mMeasures = new Dictionary<QualityMeasure, List<float>>();

        public void SetQualityMeasure(QualityMeasure measure, List<float> values)
        {
            mMeasures[measure] = values;
        }
    }
}
