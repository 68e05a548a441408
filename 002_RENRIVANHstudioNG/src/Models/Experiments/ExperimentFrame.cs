using System;
using RENRIVAN.HstudioNG.Models.Legacy;

namespace RENRIVAN.HstudioNG.Models.Experiments
{
    /// <summary>
    /// A captured frame of an experiment: the database frame, the timepoint it belongs to and the
    /// position it was taken at.
    /// </summary>
    public class ExperimentFrame
    {
        public ModelFrame Frame { get; }
        public int TimeIndex { get; }
        public FramePosition Position { get; }

        /// <summary>
        /// GUID of the frame in the database.
        /// </summary>
        public Guid StorageID { get; }

        public ExperimentFrame(ModelFrame frame, Guid storageID, int timeIndex, FramePosition position)
        {
            Frame = frame;
            StorageID = storageID;
            TimeIndex = timeIndex;
            Position = position;
        }
    }
}
