/*
 * Keeps each analysed frame's cell count, density per cm² and confluence, then reduces the
 * included frames of every data point to mean, sample standard deviation and count.
 * DatasetBase.Analyse calls CreateFrameData for each frame and then Calculate. Loading builds
 * empty frame data through NewFrameData, fills it through ReadFrameValues and also ends with
 * Calculate. WriteFrameValues and ReadFrameValues must use the same attribute names.
 */
using System.Linq;
using System.Xml;
using RENRIVAN.Common.Xml;
using RENRIVAN.HstudioNG.Models.Analysis.FrameAnalysis;
using RENRIVAN.HstudioNG.Models.Experiments;

namespace RENRIVAN.HstudioNG.Models.Analysis.CellCount
{
    /// <summary>
    /// Cell count per cm² and confluence of one treatment at the analysed timepoint.
    /// </summary>
    public class CellCountDataset : DatasetBase
    {
        public class CellCountFrameData : DatasetFrameData
        {
            public int CellCount;
            public double CountPerCm2;
            public double Confluence;
        }

        public class CellCountDataPoint : IDataset.DataPoint
        {
            public Statistic CountPerCm2;
            public Statistic Confluence;
        }

        public CellCountDataset(AnalysisBase analysis, IFrameAnalysisProvider frameAnalysisProvider) : base(analysis, frameAnalysisProvider)
        {
        }

        protected override IDataset.DataPoint CreateDataPoint() => new CellCountDataPoint();

        protected override DatasetFrameData NewFrameData() => new CellCountFrameData();

        protected override DatasetFrameData CreateFrameData(ExperimentFrame frame, FrameAnalysisData data, FrameAnalysisData previous)
        {
            return new CellCountFrameData
            {
                CellCount = data.CellCount,
                // 1 mm² is 0.01 cm².
                CountPerCm2 = data.CellCountPerMm2 * 100,
                Confluence = data.ConfluencyPercent
            };
        }

        public override void Calculate()
        {
            foreach (CellCountDataPoint dataPoint in mDataPoints)
            {
                var frames = Included<CellCountFrameData>(dataPoint).ToList();
                // Statistic.Of leaves NaN values out. With no included frames, N is 0 and Mean and
                // StdDev stay NaN. With one frame, StdDev stays NaN.
                dataPoint.CountPerCm2 = Statistic.Of(frames.Select(f => f.CountPerCm2));
                dataPoint.Confluence = Statistic.Of(frames.Select(f => f.Confluence));
            }
        }

        protected override void WriteFrameValues(XmlWriter writer, DatasetFrameData frameData)
        {
            var data = (CellCountFrameData)frameData;
            writer.WriteAttribute("CellCount", data.CellCount);
            writer.WriteAttribute("CountPerCm2", data.CountPerCm2);
            writer.WriteAttribute("Confluence", data.Confluence);
        }

        protected override void ReadFrameValues(XmlNode node, DatasetFrameData frameData)
        {
            var data = (CellCountFrameData)frameData;
            // A missing count reads as 0, while a missing density or confluence reads as NaN and
            // so drops out of the statistics.
            data.CellCount = node.GetAttributeInt("CellCount") ?? 0;
            data.CountPerCm2 = node.GetAttributeDouble("CountPerCm2") ?? double.NaN;
            data.Confluence = node.GetAttributeDouble("Confluence") ?? double.NaN;
        }
    }
}
