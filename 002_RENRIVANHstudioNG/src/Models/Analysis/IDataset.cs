using System.Collections.Generic;
using RENRIVAN.HstudioNG.Models.Experiments;

namespace RENRIVAN.HstudioNG.Models.Analysis
{
    /// <summary>
    /// The data an analysis derives from a set of an experiment's frames (e.g. one treatment):
    /// one data point per analysed timepoint, holding the data of each frame position.
    /// </summary>
    public interface IDataset
    {
        IEnumerable<DataPoint> DataPoints { get; }

        /// <summary>
        /// All frames the dataset is built from, or only those the user keeps included.
        /// </summary>
        IEnumerable<ExperimentFrame> GetDatasetFrames(bool includedOnly);

        /// <summary>
        /// The timepoints the dataset was analysed at.
        /// </summary>
        Timeline GetTimeline();

        public class DataPoint
        {
            public Timepoint Time { get; set; }
            public Dictionary<FramePosition, FrameData> FrameData { get; } = new Dictionary<FramePosition, FrameData>();
        }

        /// <summary>
        /// Base of the per-frame data of a dataset type.
        /// </summary>
        public class FrameData
        {
        }
    }
}
