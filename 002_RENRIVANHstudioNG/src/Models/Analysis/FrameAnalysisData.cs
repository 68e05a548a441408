/*
 * Holds the results of analysing one frame and computes them. FrameAnalysisData carries the
 * holographic channel geometry and optics, whole-frame counts and phase-shift statistics, the
 * segmentation threshold, per-feature averages and the segmented cells. It can be copied to and
 * from an ADSFrameResult record. FrameDataAnalyzer fills a new FrameAnalysisData from a
 * FrameAnalyzer it owns: channel metadata first, then segmentation, then counts, density,
 * confluency and feature averages. CellFeatureStatList drives both the averaging and the
 * ADSFrameResult mapping, so each listed feature needs a matching Avg property there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.ImageApplications.Segmentation;
using RENRIVAN.ImageProcessing;
using RENRIVAN.ImageProcessing.Utils;
using System.Threading;
using RENRIVAN.ImageDatabase;

namespace RENRIVAN.HstudioNG.Models.Analysis
{
    public class FrameAnalysisData
    {
        public ModelFrame Frame;
        public FrameAnalysisSettings Settings;

        public int HolographicChannelWidthPxl;
        public int HolographicChannelHeightPxl;
        public double HolographicChannelWidthUm;
        public double HolographicChannelHeightUm;
        public double HolographicChannelUmPerPixel;
        public double HolographicChannelWavelengthUm;
        public double HolographicChannelRefIndexObj;
        public double HolographicChannelRefIndexMed;
        public double HolographicChannelZscale;

        public int CellCount;
        public int EdgeCellCount;
        public double CellCountPerMm2;
        public double ConfluencyPercent;
        public double TotalPhaseShift;
        public double MinPhaseShift;
        public double MaxPhaseShift;

        /// <summary>
        /// Nullable so a result without a computed threshold can be told apart;
        /// FrameAnalysisProvider uses a missing value to trigger a threshold-only calculation.
        /// </summary>
        public int? ThresholdLevel;

        /// <summary>
        /// Keyed by the features of CellFeatureStatList. StoreToADSInstance reads every listed key,
        /// so a dictionary missing one throws KeyNotFoundException.
        /// </summary>
        public Dictionary<CellFeature, float> AvgCellFeature = new Dictionary<CellFeature, float>();

        public List<ModelCell> Cells;

        /// <summary>
        /// Fills all scalar fields from a stored record and leaves Frame, Settings and Cells
        /// untouched. Sizes in micrometres are derived from pixels, e.g. 1000 px at 0.5 µm/px gives
        /// 500 µm.
        /// </summary>
        public void LoadFromADS(ADSFrameResult ads)
        {
            HolographicChannelWidthPxl = ads.HoloWidthPxl;
            HolographicChannelHeightPxl = ads.HoloHeightPxl;
            HolographicChannelWidthUm = ads.HoloWidthPxl * ads.HoloUmPerPxl;
            HolographicChannelHeightUm = ads.HoloHeightPxl * ads.HoloUmPerPxl;
            HolographicChannelUmPerPixel = ads.HoloUmPerPxl;
            HolographicChannelWavelengthUm = ads.HoloWavelengthUm;
            HolographicChannelRefIndexObj = ads.HoloRefIndexObj;
            HolographicChannelRefIndexMed = ads.HoloRefIndexMed;
            // Z scale is the wavelength over the refractive index difference, e.g. 0.6 / (1.38 −
            // 1.33) = 12. Equal indices give an infinite value under double division.
            HolographicChannelZscale = ads.HoloWavelengthUm / (ads.HoloRefIndexObj - ads.HoloRefIndexMed);

            CellCount = ads.CellCount;
            EdgeCellCount = ads.EdgeCellCount;
            CellCountPerMm2 = ads.CellCountPerMm2;
            ConfluencyPercent = ads.ConfluencyPercent;
            TotalPhaseShift = ads.TotalPhaseShift;
            MinPhaseShift = ads.MinPhaseShift;
            MaxPhaseShift = ads.MaxPhaseShift;
            ThresholdLevel = ads.ThresholdLevel;

            foreach (CellFeature f in CellFeatureStatList)
            {
                // Reads the property named "Avg" plus the enum name, e.g. CellFeature.VOLUMEUM3
                // maps to AvgVOLUMEUM3, and converts whatever numeric type it returns to float. A
                // feature without such a property makes GetProperty return null and this call
                // throw.
                object v = typeof(ADSFrameResult).GetProperty("Avg" + f.ToString()).GetGetMethod().Invoke(ads, null);
                AvgCellFeature[f] = Convert.ToSingle(v);
            }
        }

        /// <summary>
        /// Frame must be set, since its GUID is written. The micrometre sizes and the Z scale are
        /// not stored because LoadFromADS derives them again, and Cells are not stored at all.
        /// </summary>
        public void StoreToADSInstance(ADSFrameResult ads)
        {
            ads.Frame = Frame.GUID;
            ads.HoloWidthPxl = HolographicChannelWidthPxl;
            ads.HoloHeightPxl = HolographicChannelHeightPxl;
            ads.HoloUmPerPxl = HolographicChannelUmPerPixel;
            ads.HoloWavelengthUm = HolographicChannelWavelengthUm;
            ads.HoloRefIndexObj = HolographicChannelRefIndexObj;
            ads.HoloRefIndexMed = HolographicChannelRefIndexMed;

            ads.CellCount = CellCount;
            ads.EdgeCellCount = EdgeCellCount;
            ads.CellCountPerMm2 = CellCountPerMm2;
            ads.ConfluencyPercent = ConfluencyPercent;
            ads.TotalPhaseShift = TotalPhaseShift;
            ads.MinPhaseShift = MinPhaseShift;
            ads.MaxPhaseShift = MaxPhaseShift;
            ads.ThresholdLevel = ThresholdLevel;

            foreach (CellFeature f in CellFeatureStatList)
            {
                typeof(ADSFrameResult).GetProperty("Avg" + f.ToString()).SetValue(ads, AvgCellFeature[f]);
            }
        }

        /// <summary>
        /// Shared, ordered list of the 25 features whose averages are kept per frame, used by both
        /// mapping methods and by RunAnalysis.
        /// </summary>
        public static CellFeature[] CellFeatureStatList = new CellFeature[]
        {
            CellFeature.THICKNESSMAXUM,
            CellFeature.THICKNESSAVUM,
            CellFeature.VOLUMEUM3,
            CellFeature.AREAUM2,
            CellFeature.PERIMETERUM,
            CellFeature.BOXEDLENGTHUM,
            CellFeature.BOXEDBREADTHUM,
            CellFeature.ECCENTRICITY,
            CellFeature.IRREGULARITY,
            CellFeature.HULLCONVEXITY,
            CellFeature.SHAPECONVEXITY,
            CellFeature.ROUGHNESSAV,
            CellFeature.ROUGHNESSRMS,
            CellFeature.ROUGHNESSSKEW,
            CellFeature.ROUGHNESSKURT,
            CellFeature.TEXTURECONTRAST,
            CellFeature.TEXTUREHOMOGENEITY,
            CellFeature.TEXTUREENTROPY,
            CellFeature.TEXTUREENERGY,
            CellFeature.TEXTUREMAXPROB,
            CellFeature.TEXTURECLUSTERTENDENCY,
            CellFeature.TEXTURECLUSTERSHADE,
            CellFeature.TEXTURECORRELATIONINFO1,
            CellFeature.TEXTURECORRELATIONINFO2,
            CellFeature.TEXTURECORRELATION
        };
    }

    /// <summary>
    /// Owns a FrameAnalyzer for one frame and one settings object and disposes it along with
    /// itself, so it belongs in a using block, as FrameAnalysisProvider uses it.
    /// </summary>
    public class FrameDataAnalyzer : IDisposable
    {
        private readonly FrameAnalysisSettings mSettings;
        private readonly FrameAnalyzer mFrameAnalyzer;

        public FrameDataAnalyzer(ModelFrame frame, FrameAnalysisSettings settings)
        {
            mSettings = settings;
            mFrameAnalyzer = new FrameAnalyzer(frame, settings);
        }

        public void Dispose()
        {
            mFrameAnalyzer.Dispose();
        }

        public FrameAnalysisData RunAnalysis(CancellationToken cancel)
        {
            FrameAnalysisData data = new FrameAnalysisData();

            IPImage image = mFrameAnalyzer.IpImage;
            ChannelImage ch = mFrameAnalyzer.Image;
            ModelFrame modelFrame = mFrameAnalyzer.Frame;

            data.Frame = mFrameAnalyzer.Frame;
            data.Settings = mSettings;

            data.HolographicChannelWidthPxl = ch.Width;
            data.HolographicChannelHeightPxl = ch.Height;
            data.HolographicChannelWidthUm = ch.WidthUm;
            data.HolographicChannelHeightUm = ch.HeightUm;
            data.HolographicChannelUmPerPixel = ch.XYscaleUmPerPixel;
            data.HolographicChannelWavelengthUm = modelFrame.Holographic.WaveLengthUm;
            data.HolographicChannelRefIndexObj = modelFrame.Holographic.RefIndexObject;
            data.HolographicChannelRefIndexMed = modelFrame.Holographic.RefIndexMedium;
            data.HolographicChannelZscale = modelFrame.Holographic.ZscaleUmPerPixelValue;
            data.MinPhaseShift = ch.MinValue;
            data.MaxPhaseShift = ch.MaxValue;
            // The total phase shift is obtained by summing the whole image, while min and max come
            // straight from the channel.
            data.TotalPhaseShift = ImageProcessingUtils.SumImage(image);

            (List<SegmentationObject> objects, int thresholdLevel) = mFrameAnalyzer.RunSegmentation();

            // The cell count includes objects touching the image edge. The feature averages below
            // use only cells that are not on the edge.
            data.CellCount = objects.Count;
            data.EdgeCellCount = objects.Count(o => o.edge);
            data.CellCountPerMm2 = CalculateCellCountPerMm2(objects);
            data.ConfluencyPercent = CalculateConfluency(objects);
            data.Cells = objects.Select(o => new ModelCell(o, mFrameAnalyzer.Frame)).ToList();
            data.ThresholdLevel = thresholdLevel;

            // features
            IEnumerable<ModelCell> measurableCells = data.Cells.Where(c => !c.OnEdge);
            foreach (CellFeature f in FrameAnalysisData.CellFeatureStatList)
            {
                data.AvgCellFeature[f] = (float)CellFeatures.FeatureAverage(measurableCells, f);
            }

            return data;
        }

        /// <summary>
        /// Percentage of the image covered by segmented objects, e.g. object areas of 2000 and 3000
        /// px in a 100000 px image give 5.0. No objects, or a NaN result, give 0.
        /// </summary>
        private double CalculateConfluency(List<SegmentationObject> objects)
        {
            if (objects.Any())
            {
                double confluency = 100.0 * objects.Sum(o => o.area) / mFrameAnalyzer.ImageData.Area;
                if (double.IsNaN(confluency))
                {
                    return 0.0;
                }
                return confluency;
            }
            return 0.0;
        }

        /// <summary>
        /// Edge cells count as half, so 10 objects with 4 on the edge count as 8. A pixel area of
        /// 1,000,000 at 0.5 µm/px is 250000 µm², i.e. 0.25 mm², giving 32 per mm². A non-positive
        /// field area or no objects give 0.
        /// </summary>
        public double CalculateCellCountPerMm2(List<SegmentationObject> objects)
        {
            double fieldAreaUm2 = mFrameAnalyzer.ImageData.Area * mFrameAnalyzer.Image.XYscaleUmPerPixel * mFrameAnalyzer.Image.XYscaleUmPerPixel;
            if (fieldAreaUm2 > 0 && objects.Any())
            {
                double centerCellCount = (objects.Count - objects.Count(o => o.edge) / 2.0);

                return centerCellCount / (fieldAreaUm2 / 1e6);
            }
            return 0.0;
        }
    }
}
