/*
 * Computes a per-frame average over a set of tracked cells. For each frame it gathers the cells
 * that have statistics there, averages their movement and adds that to a running total, giving a
 * cumulative average position. The resulting CollectedFramePoint list feeds bindings.
 * AveragingTrackedCellValueConverter turns a point and a feature into that feature's mean over the
 * frame's cells.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RENRIVAN.Common;
using RENRIVAN.UIBase;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using System.Windows;
using System.Windows.Data;
using System.Globalization;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class VMAveragingTrack : VMBase
    {
        #region Properties
        public VMTrackingAnalysis Analysis { get; }
        List<CollectedFramePoint> mFramePoints;
        public List<CollectedFramePoint> FramePoints
        {
            get => mFramePoints;
            private set => SetProperty(ref mFramePoints, value);
        }

        bool mIsAvailable;
        public bool IsAvailable
        {
            get => mIsAvailable;
            private set => SetProperty(ref mIsAvailable, value);
        }
        #endregion

        #region Construction
        public VMAveragingTrack(VMTrackingAnalysis analysis)
        {
            Analysis = analysis;
        }

        /// <summary>
        /// Frames are handled in the given order because each average movement is added onto the
        /// previous total, which starts at (0,0). Frames where no tracked cell has Stats add no
        /// point and leave the total unchanged. Example: a total of (1,1) and two cells moving
        /// (2,0) and (4,2) give (6,2)/2 = (3,1), so the point's AveragePositionUm is (4,2).
        /// </summary>
        public void BuildFramePoints(IEnumerable<VMTrackFrame> frames, IEnumerable<TrackedCell> trackedCells, TrackingResult results)
        {
            var framePoints = new List<CollectedFramePoint>();
            (double X, double Y) lastAverage = (0,0);
            foreach (var frame in frames)
            {
                var modelCells = new List<Models.Legacy.ModelCell>();
                (double X, double Y) movement = (0,0);
                foreach (var cell in trackedCells)
                {
                    var cellInFrame = results.Data[cell].Points[frame.Model];
                    if (cellInFrame.Stats != null)
                    {
                        modelCells.Add(cellInFrame.Cell);
                        movement.X += cellInFrame.Stats.MovementUm.X;
                        movement.Y += cellInFrame.Stats.MovementUm.Y;
                    }
                }
                if (modelCells.Any())
                {
                    lastAverage.X += movement.X / modelCells.Count;
                    lastAverage.Y += movement.Y / modelCells.Count;
                    framePoints.Add(new CollectedFramePoint
                    {
                        Analysis = Analysis,
                        Cells = modelCells,
                        Frame = frame,
                        AveragePositionUm = new Vector(lastAverage.X, lastAverage.Y)
                    });
                }
            }
            FramePoints = framePoints;
            // Available only with at least two tracked cells and at least one collected frame.
            IsAvailable = trackedCells.Count() > 1 && FramePoints.Any();
        }
        #endregion

        #region Classes
        public class CollectedFramePoint
        {
            public VMTrackingAnalysis Analysis { get; set; }
            public VMTrackFrame Frame { get; set; }
            public List<Models.Legacy.ModelCell> Cells { get; set; }
            public int NoOfCells => Cells.Count;
            public Vector AveragePositionUm { get; set; }
            
            /// <summary>
            /// BuildFramePoints creates points only with a non-empty Cells list, so Average always
            /// has values there.
            /// </summary>
            public double GetFeatureAvg(VMCellFeature feature)
            {
                return Cells.Average(c => c.Features[feature.Feature]);
            }
        }
        #endregion
    }

    public class AveragingTrackedCellValueConverter : IMultiValueConverter
    {
        /// <summary>
        /// Expects a CollectedFramePoint followed by a VMCellFeature; any other input yields null.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            if (values != null && values.Length == 2 && values[0] is VMAveragingTrack.CollectedFramePoint point && values[1] is VMCellFeature feature)
            {
                return point.GetFeatureAvg(feature);
            }
            return null;
        }

        /// <summary>
        /// One-way conversion: nothing is converted back.
        /// </summary>
        public object[] ConvertBack(object values, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
