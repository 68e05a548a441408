using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using RENRIVAN.Common.Xml;
using RENRIVAN.HstudioNG.Models.Analysis.FrameAnalysis;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.HstudioNG.Models.Legacy;

namespace RENRIVAN.HstudioNG.Models.Analysis.Motility
{
    /// <summary>
    /// Mean cell speed and accumulated mean cell distance of one treatment. Cells are followed
    /// between neighbouring timepoints of the same capture position: each cell is paired with the
    /// nearest cell of the timepoint before, if that lies within MaxStepUm.
    /// </summary>
    public class MotilityDataset : DatasetBase
    {
        /// <summary>
        /// The longest step a cell is taken to move between two timepoints.
        /// </summary>
        public const double MaxStepUm = 25;

        public class MotilityFrameData : DatasetFrameData
        {
            public int CellCount;
            /// <summary>
            /// Cells paired with the timepoint before; 0 for the first timepoint.
            /// </summary>
            public int PairedCells;
            public double MeanStepUm = double.NaN;
            public double Hours = double.NaN;

            public double SpeedUmPerHour => Hours > 0 ? MeanStepUm / Hours : double.NaN;
        }

        public class MotilityDataPoint : IDataset.DataPoint
        {
            public Statistic Speed;
            public Statistic Step;
            /// <summary>
            /// Sum of the mean steps from the first data point to this one.
            /// </summary>
            public double AccumulatedDistance;
        }

        public MotilityDataset(AnalysisBase analysis, IFrameAnalysisProvider frameAnalysisProvider) : base(analysis, frameAnalysisProvider)
        {
        }

        protected override bool NeedsCells => true;

        protected override IDataset.DataPoint CreateDataPoint() => new MotilityDataPoint();

        protected override DatasetFrameData NewFrameData() => new MotilityFrameData();

        protected override DatasetFrameData CreateFrameData(ExperimentFrame frame, FrameAnalysisData data, FrameAnalysisData previous)
        {
            var frameData = (MotilityFrameData)NewFrameData();
            SetMotility(frameData, data, previous);
            return frameData;
        }

        protected void SetMotility(MotilityFrameData frameData, FrameAnalysisData data, FrameAnalysisData previous)
        {
            frameData.CellCount = data.CellCount;
            if (previous == null || previous.Cells == null || data.Cells == null || previous.Frame == null || data.Frame == null)
            {
                return;
            }
            var steps = MeanStep(Centroids(previous), Centroids(data), MaxStepUm);
            frameData.PairedCells = steps.Paired;
            frameData.MeanStepUm = steps.Mean;
            frameData.Hours = (data.Frame.CreateDateTime - previous.Frame.CreateDateTime).TotalHours;
        }

        /// <summary>
        /// Centroids of the cells not touching the image edge, in µm.
        /// </summary>
        protected static List<(double X, double Y)> Centroids(FrameAnalysisData data)
        {
            double scale = data.HolographicChannelUmPerPixel;
            return data.Cells.Where(c => !c.OnEdge)
                .Select(c => ((double)c.Features[CellFeature.CENTROIDXPXL] * scale, (double)c.Features[CellFeature.CENTROIDYPXL] * scale))
                .ToList();
        }

        /// <summary>
        /// Pairs each cell of after with the nearest cell of before within maxStep and returns the
        /// mean distance of the pairs. For example, two cells that moved 3 and 5 µm give 4 µm.
        /// NaN when no cell could be paired.
        /// </summary>
        public static (double Mean, int Paired) MeanStep(IList<(double X, double Y)> before, IList<(double X, double Y)> after, double maxStep)
        {
            double sum = 0;
            int paired = 0;
            foreach (var cell in after)
            {
                double nearest = double.MaxValue;
                foreach (var old in before)
                {
                    double dx = cell.X - old.X, dy = cell.Y - old.Y;
                    nearest = Math.Min(nearest, Math.Sqrt(dx * dx + dy * dy));
                }
                if (nearest <= maxStep)
                {
                    sum += nearest;
                    paired++;
                }
            }
            return (paired > 0 ? sum / paired : double.NaN, paired);
        }

        /// <summary>
        /// Speed and step means over the included positions. The accumulated distance adds up the
        /// mean steps, so a data point without any pairs adds nothing.
        /// </summary>
        public override void Calculate()
        {
            double accumulated = 0;
            foreach (MotilityDataPoint dataPoint in mDataPoints)
            {
                var frames = Included<MotilityFrameData>(dataPoint).ToList();
                dataPoint.Speed = Statistic.Of(frames.Select(f => f.SpeedUmPerHour));
                dataPoint.Step = Statistic.Of(frames.Select(f => f.MeanStepUm));
                if (!double.IsNaN(dataPoint.Step.Mean))
                {
                    accumulated += dataPoint.Step.Mean;
                }
                dataPoint.AccumulatedDistance = accumulated;
            }
        }

        protected override void WriteFrameValues(XmlWriter writer, DatasetFrameData frameData)
        {
            var data = (MotilityFrameData)frameData;
            writer.WriteAttribute("CellCount", data.CellCount);
            writer.WriteAttribute("PairedCells", data.PairedCells);
            writer.WriteAttribute("MeanStepUm", data.MeanStepUm);
            writer.WriteAttribute("Hours", data.Hours);
        }

        protected override void ReadFrameValues(XmlNode node, DatasetFrameData frameData)
        {
            var data = (MotilityFrameData)frameData;
            data.CellCount = node.GetAttributeInt("CellCount") ?? 0;
            data.PairedCells = node.GetAttributeInt("PairedCells") ?? 0;
            data.MeanStepUm = node.GetAttributeDouble("MeanStepUm") ?? double.NaN;
            data.Hours = node.GetAttributeDouble("Hours") ?? double.NaN;
        }
    }
}
