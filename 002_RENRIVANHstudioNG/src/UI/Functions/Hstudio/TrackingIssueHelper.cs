using System.Collections.Generic;
using System.Linq;
using RENRIVAN.HstudioNG.Models.Legacy;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// Finds the points of the tracked cells that need the user's review and sets their Issue: a
    /// cell whose volume changes too much from one frame to the next, a daughter that is not about
    /// half its mother, and tracks that were cut at their beginning or end. An issue the user has
    /// ignored is still set, with HasBeenIgnored.
    /// </summary>
    public static class TrackingIssueHelper
    {
        /// <summary>
        /// The volume may change by the factor 1 + 1 / issueSensitivity between frames before it
        /// counts as an issue: 3 at the default 0.5, 1.5 at 2. A sensitivity of 0 finds none.
        /// Clears the issues found before.
        /// </summary>
        public static void IdentifyCellIssues(double issueSensitivity, Dictionary<TrackedCell, IntTrackedCellData> cellsData, SortedDictionary<ModelFrame, IntFrameData> framesData, List<IgnoredIssue> ignoredIssues)
        {
            var frames = framesData.Keys.ToList();
            foreach (var data in cellsData.Values)
            {
                data.Points.Values.ToList().ForEach(p => p.Issue = null);
                if (issueSensitivity <= 0)
                {
                    continue;
                }
                double maxFactor = 1 + 1 / issueSensitivity;

                for (int i = 1; i < frames.Count; i++)
                {
                    var point = data.Points[frames[i]];
                    if (point.Cell == null)
                    {
                        continue;
                    }
                    var prevPoint = data.Points[frames[i - 1]];
                    bool mitosis = prevPoint.Cell == null && data.TrackedCell.Parent != null && cellsData.ContainsKey(data.TrackedCell.Parent)
                        && !frames.Take(i).Any(f => data.Points[f].Cell != null);
                    ModelCell prevCell = mitosis ? cellsData[data.TrackedCell.Parent].Points[frames[i - 1]].Cell : prevPoint.Cell;
                    if (prevCell == null)
                    {
                        continue;
                    }

                    // A daughter is compared with half its mother.
                    double prevVolume = CellFeatures.FeatureValue(prevCell, CellFeature.VOLUMEUM3) / (mitosis ? 2 : 1);
                    double volume = CellFeatures.FeatureValue(point.Cell, CellFeature.VOLUMEUM3);
                    if (prevVolume <= 0 || volume <= 0)
                    {
                        continue;
                    }
                    double factor = volume / prevVolume;
                    TrackingIssue.IssueType type;
                    if (factor > maxFactor)
                    {
                        type = mitosis ? TrackingIssue.IssueType.VolumeIncreaseMitosis : TrackingIssue.IssueType.VolumeIncreaseMigration;
                    }
                    else if (factor < 1 / maxFactor)
                    {
                        type = mitosis ? TrackingIssue.IssueType.VolumeDecreaseMitosis : TrackingIssue.IssueType.VolumeDecreaseMigration;
                    }
                    else
                    {
                        continue;
                    }

                    point.Issue = new TrackingIssue
                    {
                        Type = type,
                        Message = (factor > 1 ? "Volume increase" : "Volume decrease") + (mitosis ? " after division" : ""),
                        Details = string.Format("The cell volume changes from {0:F0} µm³ to {1:F0} µm³{2}.", prevVolume, volume, mitosis ? " (half the mother's volume)" : ""),
                        HasBeenIgnored = IgnoredTwoFrameIssue.IsTwoFrameIssueIgnored(frames[i], point.Cell, frames[i - 1], prevCell, ignoredIssues, type)
                    };
                }
            }
        }

        /// <summary>
        /// Marks the first point of a track with a cut beginning and the last point of a track with
        /// a cut end, where no other issue is set.
        /// </summary>
        public static void IdentifyTrackIssues(double issueSensitivity, List<TrackedCell> trackedCells, Dictionary<TrackedCell, IntTrackedCellData> cellsData, SortedDictionary<ModelFrame, IntFrameData> framesData, List<IgnoredIssue> ignoredIssues)
        {
            if (issueSensitivity <= 0)
            {
                return;
            }
            foreach (var trackedCell in trackedCells.Where(c => cellsData.ContainsKey(c)))
            {
                var data = cellsData[trackedCell];
                var setPoints = framesData.Keys.Where(f => data.Points[f].Cell != null).ToList();
                if (!setPoints.Any())
                {
                    continue;
                }
                if (data.CellBeginning == TrackedCellBeginning.CUT_BEGINNING)
                {
                    SetTrackIssue(data, setPoints.First(), TrackingIssue.IssueType.TrackCutBeginning, "Abnormal beginning",
                        "The track begins where another track claimed the same cell.", ignoredIssues);
                }
                if (data.CellEnding == TrackedCellEnding.CUT_END)
                {
                    SetTrackIssue(data, setPoints.Last(), TrackingIssue.IssueType.TrackCutEnd, "Abnormal end",
                        "The track ends where another track claimed the same cell.", ignoredIssues);
                }
            }
        }

        private static void SetTrackIssue(IntTrackedCellData data, ModelFrame frame, TrackingIssue.IssueType type, string message, string details, List<IgnoredIssue> ignoredIssues)
        {
            var point = data.Points[frame];
            if (point.Issue == null)
            {
                point.Issue = new TrackingIssue
                {
                    Type = type,
                    Message = message,
                    Details = details,
                    HasBeenIgnored = IgnoredIssue.IsIssueIgnored(frame, point.Cell, ignoredIssues, type)
                };
            }
        }
    }
}
