using System.Collections.Generic;

namespace RENRIVAN.HstudioNG.Models.Experiments
{
    /// <summary>
    /// The captured content of an experiment: its capture positions and all frames, in capture
    /// order.
    /// </summary>
    public class ExperimentData
    {
        public List<FramePosition> Positions { get; } = new List<FramePosition>();
        public List<ExperimentFrame> AllFrames { get; } = new List<ExperimentFrame>();
    }
}
