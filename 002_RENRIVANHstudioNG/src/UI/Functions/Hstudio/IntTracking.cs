using System.Collections.Generic;
using System.Windows;
using RENRIVAN.HstudioNG.Models;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.Models.Analysis;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// Corresponds to current view or current viewer
    /// </summary>
    public enum IntTrackedCellStatus
    {
        NotDetermined,
        /// <summary>
        /// Can be changed to ModelCellIsNull, or a ModelCell
        /// </summary>
        UserSetToModel,
        /// <summary>
        /// X, Y - will change depending on the current frame viewer size
        /// </summary>
        UserSet,
        /// <summary>
        /// Model cell is set
        /// </summary>
        ModelSet,
        /// <summary>
        /// Can be changed to AutoCellIsNull, or a ModelCell
        /// </summary>
        FalseDetermined,
        /// <summary>
        /// Not determined, impossible to have TrackedCellNotDetermined from an auto segmentation
        /// </summary>
        AutoCellNotDetermined
    }

    /// <summary>
    /// Per-frame state of one tracked cell. Status records whether Cell was chosen by the user or
    /// by auto tracking.
    /// </summary>
    public class IntTrackedCellInFrameData
    {
        public IntTrackedCellStatus Status;
        /// <summary>
        /// Model cell
        /// </summary>
        public ModelCell Cell;
        public TrackedCellInFrameData.CellInFrameStats Stats;
        public TrackingIssue Issue = null;
        /// <summary>
        /// -1 when no trajectory, 0, 1, 2, 3... onward, when a trajectory
        /// </summary>
        public int TrailIndex = -1;
    }

    public class IntFrameData
    {
        /// <summary>
        /// Model frame
        /// </summary>
        public ModelFrame Frame;
        public SegmentationResult Segmentation;
    }

    public class IntTrackedCellData
    {
        /// <summary>
        /// Reference to TrackingAnalysis TrackedCell
        /// </summary>
        public TrackedCell TrackedCell;
        /// <summary>
        /// The NotDetermined, UserDetermined and AutoDetermined methods index this directly, so the
        /// frame must already be a key or they throw KeyNotFoundException.
        /// </summary>
        public Dictionary<ModelFrame, IntTrackedCellInFrameData> Points;
        public List<Point> Trail;
        public TrackedCellBeginning CellBeginning;
        public TrackedCellEnding CellEnding;

        /// <summary>
        /// Only TrackedCell is copied. Points, Trail, CellBeginning and CellEnding stay null, so
        /// the caller must fill them before use.
        /// </summary>
        public IntTrackedCellData Clone()
        {
            return new IntTrackedCellData() { TrackedCell = TrackedCell };
        }

        /// <summary>
        /// Modifies point, not determined
        /// </summary>
        /// <param name="frame">Model frame</param>
        public void NotDetermined(ModelFrame frame)
        {
            var point = Points[frame];
            point.Status = IntTrackedCellStatus.NotDetermined;
            point.Cell = null;
        }

        public void UserDetermined(ModelFrame frame, ModelCell cell)
        {
            var point = Points[frame];
            // A user choice with no model cell becomes UserSet, the same state as picking a free
            // position.
            point.Status = (cell != null) ? IntTrackedCellStatus.UserSetToModel : IntTrackedCellStatus.UserSet;
            point.Cell = cell;
        }

        public void UserDetermined(ModelFrame frame, Point position)
        {
            var point = Points[frame];
            point.Status = IntTrackedCellStatus.UserSet;
            point.Cell = null;
        }

        public void AutoDetermined(ModelFrame frame, ModelCell cell)
        {
            var point = Points[frame];
            // When auto tracking finds no cell, the status becomes FalseDetermined rather than
            // NotDetermined, so it stays distinct from a point cleared by NotDetermined.
            point.Status = (cell != null) ? IntTrackedCellStatus.ModelSet : IntTrackedCellStatus.FalseDetermined;
            point.Cell = cell;
        }
    }
}
