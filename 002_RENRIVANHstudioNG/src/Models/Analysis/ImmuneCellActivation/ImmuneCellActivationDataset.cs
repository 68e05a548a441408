/*
 * Extends the motility dataset with two values per position: the mean cell volume and the share of
 * clustered cells. It also adds their statistics per data point. Per frame, the motility base
 * fills cell count and motility values first and this class then adds its own. Calculate likewise
 * runs the motility calculation before adding volume and clustering. XML writing and reading
 * handle the base attributes before the extra ones, so each override here must call its base.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using RENRIVAN.Common.Xml;
using RENRIVAN.HstudioNG.Models.Analysis.FrameAnalysis;
using RENRIVAN.HstudioNG.Models.Analysis.Motility;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.HstudioNG.Models.Legacy;

namespace RENRIVAN.HstudioNG.Models.Analysis.ImmuneCellActivation
{
    /// <summary>
    /// Motility of one treatment with the cells' mean volume and how much they cluster. A cell
    /// counts as clustered when another cell's centroid lies within ClusterDistanceUm.
    /// </summary>
    public class ImmuneCellActivationDataset : MotilityDataset
    {
        /// <summary>
        /// Compared inclusively against squared distances, so two centroids exactly 15 µm apart
        /// count as clustered.
        /// </summary>
        public const double ClusterDistanceUm = 15;

        public class ImmuneCellActivationFrameData : MotilityFrameData
        {
            /// <summary>
            /// NaN marks a frame without a volume feature; it stays NaN unless CreateFrameData or
            /// ReadFrameValues sets it.
            /// </summary>
            public double VolumeUm3 = double.NaN;
            /// <summary>
            /// Share of the cells with a close neighbour, in %.
            /// </summary>
            public double ClusteredPercent = double.NaN;
        }

        public class ImmuneCellActivationDataPoint : MotilityDataPoint
        {
            public Statistic Volume;
            public Statistic Clustering;
        }

        public ImmuneCellActivationDataset(AnalysisBase analysis, IFrameAnalysisProvider frameAnalysisProvider) : base(analysis, frameAnalysisProvider)
        {
        }

        protected override IDataset.DataPoint CreateDataPoint() => new ImmuneCellActivationDataPoint();

        protected override DatasetFrameData NewFrameData() => new ImmuneCellActivationFrameData();

        protected override DatasetFrameData CreateFrameData(ExperimentFrame frame, FrameAnalysisData data, FrameAnalysisData previous)
        {
            // The base calls the overridden NewFrameData, so it returns an
            // ImmuneCellActivationFrameData already holding cell count and motility; that is why
            // this cast holds.
            var frameData = (ImmuneCellActivationFrameData)base.CreateFrameData(frame, data, previous);
            if (data.AvgCellFeature.TryGetValue(CellFeature.VOLUMEUM3, out float volume))
            {
                frameData.VolumeUm3 = volume;
            }
            if (data.Cells != null)
            {
                // Centroids leave out edge cells and are in µm, matching the µm threshold; if
                // every cell touches the edge, the list is empty and the result is NaN.
                frameData.ClusteredPercent = ClusteredPercent(Centroids(data), ClusterDistanceUm);
            }
            return frameData;
        }

        /// <summary>
        /// For example, of four cells where two lie 10 µm apart and the others far away, 50 % are
        /// clustered. NaN without cells.
        /// </summary>
        public static double ClusteredPercent(IList<(double X, double Y)> cells, double distance)
        {
            if (cells.Count == 0)
            {
                return double.NaN;
            }
            int clustered = 0;
            // Each cell is checked against all others, and the break counts a cell at most once,
            // however many neighbours it has. For example, cells at 0, 10 and 20 µm on a line with
            // a 15 µm threshold are all clustered, giving 100 %.
            for (int i = 0; i < cells.Count; i++)
            {
                for (int j = 0; j < cells.Count; j++)
                {
                    double dx = cells[i].X - cells[j].X, dy = cells[i].Y - cells[j].Y;
                    // i != j keeps a cell from matching itself, and comparing squared distances
                    // avoids a square root.
                    if (i != j && dx * dx + dy * dy <= distance * distance)
                    {
                        clustered++;
                        break;
                    }
                }
            }
            return 100.0 * clustered / cells.Count;
        }

        public override void Calculate()
        {
            base.Calculate();
            // mDataPoints holds ImmuneCellActivationDataPoint objects because CreateDataPoint is
            // overridden, so this foreach cast holds.
            foreach (ImmuneCellActivationDataPoint dataPoint in mDataPoints)
            {
                var frames = Included<ImmuneCellActivationFrameData>(dataPoint).ToList();
                dataPoint.Volume = Statistic.Of(frames.Select(f => f.VolumeUm3));
                dataPoint.Clustering = Statistic.Of(frames.Select(f => f.ClusteredPercent));
            }
        }

        protected override void WriteFrameValues(XmlWriter writer, DatasetFrameData frameData)
        {
            base.WriteFrameValues(writer, frameData);
            var data = (ImmuneCellActivationFrameData)frameData;
            writer.WriteAttribute("VolumeUm3", data.VolumeUm3);
            writer.WriteAttribute("ClusteredPercent", data.ClusteredPercent);
        }

        protected override void ReadFrameValues(XmlNode node, DatasetFrameData frameData)
        {
            base.ReadFrameValues(node, frameData);
            var data = (ImmuneCellActivationFrameData)frameData;
            // A missing attribute loads as NaN, the same as an unmeasured value.
            data.VolumeUm3 = node.GetAttributeDouble("VolumeUm3") ?? double.NaN;
            data.ClusteredPercent = node.GetAttributeDouble("ClusteredPercent") ?? double.NaN;
        }
    }
}
