/*
 * Copies each position's mean of every cell feature from the frame analysis. Calculate summarises
 * each feature listed in FrameAnalysisData.CellFeatureStatList across the included positions. Each
 * feature is stored as an XML attribute named after its enum member. Features outside that list
 * are kept per frame, but they get no statistic and are not read back from XML.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using RENRIVAN.Common.Xml;
using RENRIVAN.HstudioNG.Models.Analysis.FrameAnalysis;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.HstudioNG.Models.Legacy;

namespace RENRIVAN.HstudioNG.Models.Analysis.SingleMorphology
{
    /// <summary>
    /// Mean morphology of the cells of one treatment at the analysed timepoint, for every feature
    /// of FrameAnalysisData.CellFeatureStatList.
    /// </summary>
    public class SingleMorphologyDataset : DatasetBase
    {
        public class SingleMorphologyFrameData : DatasetFrameData
        {
            public int CellCount;
            public Dictionary<CellFeature, double> Features = new Dictionary<CellFeature, double>();
        }

        public class SingleMorphologyDataPoint : IDataset.DataPoint
        {
            public Dictionary<CellFeature, Statistic> Features = new Dictionary<CellFeature, Statistic>();
        }

        public SingleMorphologyDataset(AnalysisBase analysis, IFrameAnalysisProvider frameAnalysisProvider) : base(analysis, frameAnalysisProvider)
        {
        }

        protected override IDataset.DataPoint CreateDataPoint() => new SingleMorphologyDataPoint();

        protected override DatasetFrameData NewFrameData() => new SingleMorphologyFrameData();

        protected override DatasetFrameData CreateFrameData(ExperimentFrame frame, FrameAnalysisData data, FrameAnalysisData previous)
        {
            var frameData = new SingleMorphologyFrameData { CellCount = data.CellCount };
            // Every averaged feature is copied and converted to double, including ones outside the
            // stat list.
            foreach (var feature in data.AvgCellFeature)
            {
                frameData.Features[feature.Key] = feature.Value;
            }
            return frameData;
        }

        /// <summary>
        /// Each position's feature mean counts once, whatever its number of cells.
        /// </summary>
        public override void Calculate()
        {
            foreach (SingleMorphologyDataPoint dataPoint in mDataPoints)
            {
                var frames = Included<SingleMorphologyFrameData>(dataPoint).ToList();
                // Cleared first so that features from an earlier Calculate do not remain.
                dataPoint.Features.Clear();
                foreach (var feature in FrameAnalysisData.CellFeatureStatList)
                {
                    // Positions lacking a feature are left out rather than counted as zero; a
                    // feature that no position has still gets an entry, built from an empty
                    // sequence.
                    dataPoint.Features[feature] = Statistic.Of(frames.Where(f => f.Features.ContainsKey(feature)).Select(f => f.Features[feature]));
                }
            }
        }

        protected override void WriteFrameValues(XmlWriter writer, DatasetFrameData frameData)
        {
            var data = (SingleMorphologyFrameData)frameData;
            writer.WriteAttribute("CellCount", data.CellCount);
            foreach (var feature in data.Features)
            {
                // The enum member's name is the attribute name, so renaming a member stops its
                // saved values from loading.
                writer.WriteAttribute(feature.Key.ToString(), feature.Value);
            }
        }

        protected override void ReadFrameValues(XmlNode node, DatasetFrameData frameData)
        {
            var data = (SingleMorphologyFrameData)frameData;
            data.CellCount = node.GetAttributeInt("CellCount") ?? 0;
            // Only stat-list features are looked up, and an absent attribute leaves that feature
            // out of the dictionary.
            foreach (var feature in FrameAnalysisData.CellFeatureStatList)
            {
                double? value = node.GetAttributeDouble(feature.ToString());
                if (value.HasValue)
                {
                    data.Features[feature] = value.Value;
                }
            }
        }
    }
}
