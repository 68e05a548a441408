/*
 * Keeps the density, confluence and mean cell volume of each analysed frame of one condition. At
 * each timepoint it reduces the included frames to separate statistics for the control and for
 * each dose. ExperimentalCondition must be set before WellLists, Calculate or WriteKey is used,
 * and on loading ReadKey finds the condition again by the title that WriteKey stored. DatasetBase
 * calls CreateFrameData during analysis and NewFrameData with ReadFrameValues when loading, and
 * follows both with Calculate.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using RENRIVAN.Common.Xml;
using RENRIVAN.HstudioNG.Models.Analysis.FrameAnalysis;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.HstudioNG.Models.Experiments.ConditionsAndDoses;
using RENRIVAN.HstudioNG.Models.Legacy;

namespace RENRIVAN.HstudioNG.Models.Analysis.DoseResponse
{
    /// <summary>
    /// One condition of a dose-response experiment: the frames of its control and dose wells,
    /// with cell count, confluence and volume per well group and timepoint.
    /// </summary>
    public class DoseResponseDataset : DatasetBase
    {
        public ExperimentalCondition ExperimentalCondition { get; set; }

        public class DoseResponseFrameData : DatasetFrameData
        {
            public double CountPerCm2;
            public double Confluence;
            /// <summary>
            /// The volume stays NaN when the frame result has no average volume, so such a frame is
            /// left out of the volume statistic only.
            /// </summary>
            public double AvgVolumeUm3 = double.NaN;
        }

        /// <summary>
        /// The values of one well group, the control or one dose, at one timepoint.
        /// </summary>
        public class DoseResponseValues
        {
            public Statistic CountPerCm2;
            public Statistic Confluence;
            public Statistic VolumeUm3;
        }

        public class DoseResponseDataPoint : IDataset.DataPoint
        {
            /// <summary>
            /// Keyed by the condition's Control and its Doses.
            /// </summary>
            public Dictionary<WellListBase, DoseResponseValues> DoseResponseValues = new Dictionary<WellListBase, DoseResponseValues>();
        }

        public DoseResponseDataset(AnalysisBase analysis, IFrameAnalysisProvider frameAnalysisProvider) : base(analysis, frameAnalysisProvider)
        {
        }

        /// <summary>
        /// The control followed by the doses of the condition.
        /// </summary>
        public IEnumerable<WellListBase> WellLists
        {
            get
            {
                var condition = ExperimentalCondition.Condition;
                // The control comes first, then the doses in the condition's order. Calculate uses
                // these same list objects as keys of DoseResponseValues.
                return new WellListBase[] { condition.Control }.Concat(condition.Doses);
            }
        }

        protected override IDataset.DataPoint CreateDataPoint() => new DoseResponseDataPoint();

        protected override DatasetFrameData NewFrameData() => new DoseResponseFrameData();

        /// <summary>
        /// Only density, confluence and volume are kept, not the raw cell count.
        /// </summary>
        protected override DatasetFrameData CreateFrameData(ExperimentFrame frame, FrameAnalysisData data, FrameAnalysisData previous)
        {
            var frameData = new DoseResponseFrameData
            {
                // 1 mm² is 0.01 cm².
                CountPerCm2 = data.CellCountPerMm2 * 100,
                Confluence = data.ConfluencyPercent
            };
            // AvgCellFeature holds float values, and the volume is widened to double here.
            if (data.AvgCellFeature.TryGetValue(CellFeature.VOLUMEUM3, out float volume))
            {
                frameData.AvgVolumeUm3 = volume;
            }
            return frameData;
        }

        /// <summary>
        /// Groups the included frames by the control or dose their well belongs to. Groups
        /// without frames get no entry.
        /// </summary>
        public override void Calculate()
        {
            var wellLists = WellLists.ToList();
            foreach (DoseResponseDataPoint dataPoint in mDataPoints)
            {
                // Clearing first means that a group whose frames have all been excluded since the
                // last calculation loses its old entry and keeps no stale values.
                dataPoint.DoseResponseValues.Clear();
                var frames = Included<DoseResponseFrameData>(dataPoint).ToList();
                foreach (var wellList in wellLists)
                {
                    // A frame whose well is in no list of the condition counts toward none of
                    // them, and a well that is in several lists counts toward each.
                    var inList = frames.Where(f => wellList.WellIDs.Contains(f.Frame.Position.WellID)).ToList();
                    if (inList.Any())
                    {
                        dataPoint.DoseResponseValues[wellList] = new DoseResponseValues
                        {
                            CountPerCm2 = Statistic.Of(inList.Select(f => f.CountPerCm2)),
                            Confluence = Statistic.Of(inList.Select(f => f.Confluence)),
                            VolumeUm3 = Statistic.Of(inList.Select(f => f.AvgVolumeUm3))
                        };
                    }
                }
            }
        }

        protected override void WriteKey(XmlWriter writer)
        {
            // The condition title is the only key stored for the dataset, and ReadKey must match
            // it exactly.
            writer.WriteAttribute("Condition", ExperimentalCondition.Condition.Title);
        }

        protected override void ReadKey(XmlNode node, Experiment experiment)
        {
            string title = node.GetAttributeString("Condition");
            // Titles are the key, so if two conditions share a title the first one is taken.
            var condition = experiment.ConditionsAndDoses.Conditions.FirstOrDefault(c => c.Title == title);
            ExperimentalCondition = new ExperimentalCondition(condition, experiment);
        }

        protected override void WriteFrameValues(XmlWriter writer, DatasetFrameData frameData)
        {
            var data = (DoseResponseFrameData)frameData;
            writer.WriteAttribute("CountPerCm2", data.CountPerCm2);
            writer.WriteAttribute("Confluence", data.Confluence);
            writer.WriteAttribute("AvgVolumeUm3", data.AvgVolumeUm3);
        }

        protected override void ReadFrameValues(XmlNode node, DatasetFrameData frameData)
        {
            var data = (DoseResponseFrameData)frameData;
            // A missing attribute reads as NaN, which Statistic.Of leaves out of the mean, the
            // deviation and the count.
            data.CountPerCm2 = node.GetAttributeDouble("CountPerCm2") ?? double.NaN;
            data.Confluence = node.GetAttributeDouble("Confluence") ?? double.NaN;
            data.AvgVolumeUm3 = node.GetAttributeDouble("AvgVolumeUm3") ?? double.NaN;
        }
    }
}
