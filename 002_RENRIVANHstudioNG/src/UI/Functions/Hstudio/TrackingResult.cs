/*
 * Holds tracking output keyed by cell and segmentation output keyed by frame, with list views of
 * both key sets and a way to cut a cell's trail at a frame.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Legacy;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio {
    public class TrackingResult {
        public Dictionary<TrackedCell, TrackedCellResult> Data;
        public Dictionary<ModelFrame, SegmentationResult> Segmentations;


        /// <summary>
        /// Builds a new list on each access, in dictionary key order.
        /// </summary>
        public List<ModelFrame> Frames => Segmentations.Keys.ToList();

        public List<TrackedCell> TrackedCells => Data.Keys.ToList();

        public class TrackedCellResult {
            public Dictionary<ModelFrame, TrackedCellInFrameData> Points;

            public List<Point> Trail;
            public TrackedCellBeginning CellBeginning;
            public TrackedCellEnding CellEnding;

            /// <summary>
            /// Returns the trail up to and including the frame's TrailIndex (index 2 gives three
            /// points), or null when the cell has no point in that frame.
            /// </summary>
            public List<Point> GetTrailForFrame(ModelFrame frame) {
                return Points.ContainsKey(frame) ? Trail.Take(Points[frame].TrailIndex + 1).ToList() : null;
            }
        }
    }
}
