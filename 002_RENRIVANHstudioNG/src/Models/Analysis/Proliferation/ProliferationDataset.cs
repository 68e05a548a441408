/*
 * Turns each position's frame analysis into a cell count, a count per cm² and a confluence.
 * Calculate then summarises these per data point and derives a growth rate from the mean counts of
 * consecutive data points. WriteFrameValues stores the frame values as XML attributes, and
 * ReadFrameValues reads them back under the same names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using RENRIVAN.Common.Xml;
using RENRIVAN.HstudioNG.Models.Analysis.FrameAnalysis;
using RENRIVAN.HstudioNG.Models.Experiments;

namespace RENRIVAN.HstudioNG.Models.Analysis.Proliferation
{
    /// <summary>
    /// Cell count, confluence and relative growth rate of one treatment over time.
    /// </summary>
    public class ProliferationDataset : DatasetBase
    {
        public class ProliferationFrameData : DatasetFrameData
        {
            public int CellCount;
            public double CountPerCm2;
            public double Confluence;
        }

        public class ProliferationDataPoint : IDataset.DataPoint
        {
            public Statistic CellCount;
            public Statistic CountPerCm2;
            public Statistic Confluence;

            /// <summary>
            /// Relative growth rate since the data point before in %/h; NaN for the first one.
            /// </summary>
            public double GrowthRate = double.NaN;
        }

        public ProliferationDataset(AnalysisBase analysis, IFrameAnalysisProvider frameAnalysisProvider) : base(analysis, frameAnalysisProvider)
        {
        }

        protected override IDataset.DataPoint CreateDataPoint() => new ProliferationDataPoint();

        protected override DatasetFrameData NewFrameData() => new ProliferationFrameData();

        protected override DatasetFrameData CreateFrameData(ExperimentFrame frame, FrameAnalysisData data, FrameAnalysisData previous)
        {
            // The previous frame is not needed here. For example, 50 cells per mm² become 5000 per
            // cm².
            return new ProliferationFrameData
            {
                CellCount = data.CellCount,
                // 1 mm² is 0.01 cm².
                CountPerCm2 = data.CellCountPerMm2 * 100,
                Confluence = data.ConfluencyPercent
            };
        }

        /// <summary>
        /// Means over the included positions. The growth rate is the logarithmic one between
        /// neighbouring data points: 100 * ln(N2 / N1) / hours. For example, a count that doubles
        /// in 24 h gives 2.9 %/h.
        /// </summary>
        public override void Calculate()
        {
            ProliferationDataPoint before = null;
            foreach (ProliferationDataPoint dataPoint in mDataPoints)
            {
                var frames = Included<ProliferationFrameData>(dataPoint).ToList();
                dataPoint.CellCount = Statistic.Of(frames.Select(f => (double)f.CellCount));
                dataPoint.CountPerCm2 = Statistic.Of(frames.Select(f => f.CountPerCm2));
                dataPoint.Confluence = Statistic.Of(frames.Select(f => f.Confluence));
                // Reset on every run so that a rate from an earlier Calculate does not survive
                // when the conditions below fail.
                dataPoint.GrowthRate = double.NaN;
                if (before != null)
                {
                    double hours = (dataPoint.Time.Time - before.Time.Time).TotalHours;
                    // The logarithm needs both mean counts above zero, and the division needs a
                    // positive time span; otherwise, or when a mean is NaN, the rate stays NaN. A
                    // falling count gives a negative rate: 200 to 100 cells in 24 h is about -2.9
                    // %/h.
                    if (hours > 0 && before.CellCount.Mean > 0 && dataPoint.CellCount.Mean > 0)
                    {
                        // For example, 100 to 150 cells in 10 h gives 100 * ln(1.5) / 10 ≈ 4.1
                        // %/h.
                        dataPoint.GrowthRate = 100.0 * Math.Log(dataPoint.CellCount.Mean / before.CellCount.Mean) / hours;
                    }
                }
                // Set even when no rate was computed, so the next data point is always compared
                // with its direct predecessor.
                before = dataPoint;
            }
        }

        protected override void WriteFrameValues(XmlWriter writer, DatasetFrameData frameData)
        {
            var data = (ProliferationFrameData)frameData;
            writer.WriteAttribute("CellCount", data.CellCount);
            writer.WriteAttribute("CountPerCm2", data.CountPerCm2);
            writer.WriteAttribute("Confluence", data.Confluence);
        }

        protected override void ReadFrameValues(XmlNode node, DatasetFrameData frameData)
        {
            var data = (ProliferationFrameData)frameData;
            // Missing attributes read as 0 cells and as NaN for the two doubles.
            data.CellCount = node.GetAttributeInt("CellCount") ?? 0;
            data.CountPerCm2 = node.GetAttributeDouble("CountPerCm2") ?? double.NaN;
            data.Confluence = node.GetAttributeDouble("Confluence") ?? double.NaN;
        }
    }
}
