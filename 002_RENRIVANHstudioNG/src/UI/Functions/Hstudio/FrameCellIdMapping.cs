/*
 * Holds cell id lookups in both directions between one model frame and one track frame.
 */
using System.Collections.Generic;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class FrameCellIdMapping
    {
        public int ModelFrameId;
        public int TrackFrameId;
        public Dictionary<int, int> ModelToTrackCellId;
        public Dictionary<int, int> TrackToModelCellId;
    }
}
