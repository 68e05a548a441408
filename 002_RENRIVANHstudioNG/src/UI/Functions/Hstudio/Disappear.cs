/*
 * Ends a cell's track at a given frame and cell. Before tracking, it forces that cell to disappear
 * and removes its migration, apoptosis and mitosis scores. After tracking, it trims any points the
 * track still has beyond that cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RENRIVAN.HstudioNG.Models.Legacy;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class Disappear : TrackCorrection
    {
        public Disappear(ModelFrame frame, ModelCell cell, DateTime dateTime) :base(frame, cell, dateTime)
        {
        }

        public override object Clone()
        {
            return new Disappear(Frame, Cell, DateTime);
        }

        public override void ExecutePreTracking(TrackingScores trackingScores)
        {
            TrackingScores = trackingScores;
            EnforceDisappear(Frame, Cell);
            RemoveMigrationScoresFromCell(Frame, Cell);
            RemoveApoptosisScore(Frame, Cell);
            RemoveMitosisScore(Frame, Cell);
        }

        public override bool ExecutePostTracking(Dictionary<ModelCell, List<int>> modelCellTrackIds, Dictionary<int, CellTrack> cellTracks, bool trackingUpdated, List<TrackedCell> trackedCells)
        {
            var sourceCell = modelCellTrackIds.Keys.SingleOrDefault(c => c.Label == Cell.Label && c.Frame.GUID == Cell.Frame.GUID);
            if (sourceCell != null)
            {
                var sourceCellTrackIds = modelCellTrackIds[sourceCell];
                CellTrack existingCellTrack = null;
                // First() throws if the source cell maps to no track ids, and only the first id is
                // used.
                int firstTrackId = sourceCellTrackIds.First();
                if (cellTracks.TryGetValue(firstTrackId, out existingCellTrack))
                {
                    // Matches Cell and Frame with ==, whereas the lookup above matches label and
                    // frame GUID. If nothing matches, nothing is trimmed and the method still
                    // returns true.
                    int index = existingCellTrack.Track.FindIndex(t => t.Cell == Cell && t.Frame == Frame);
                    if (index != -1)
                    {
                        // With track A,B,C,D and the cell at B (index 1), the 4 - 1 - 1 = 2 points
                        // after it are unmapped and removed, leaving A,B ending in a
                        // disappearance.
                        RemoveModelCellTrackIdRange(modelCellTrackIds, existingCellTrack, index + 1, existingCellTrack.Track.Count - index - 1);
                        existingCellTrack.Track.RemoveRange(index + 1, existingCellTrack.Track.Count - index - 1);
                        existingCellTrack.Disappears = true;
                        existingCellTrack.SetNoDivision();
                    }
                }
                else
                {
                    Console.WriteLine("Tracking - Disappear: track " + firstTrackId + ") no longer exists during post-track");
                    return false;
                }
            }
            else
            {
                // A cell that is no longer mapped is logged and reported as success (true), with
                // no edits made.
                if (Cell != null)
                {
                    Console.WriteLine("Tracking - Disappear: cell (" + Cell.Label + ") no longer exists during post-track");
                }
                else
                {
                    Console.WriteLine("Tracking - Append: source cell is null during post-track");
                }
                return true;
            }

            return true;
        }

        public override TrackDependence IsDependentOnTrack(ModelCell cell, CellTrack track, Dictionary<int,CellTrack> cellTracks)
        {
            // Never reports a dependence on any track.
            return TrackDependence.Neutral;
        }

        public override void WriteToXml(System.Xml.XmlTextWriter writer)
        {
            writer.WriteStartElement("Disappear");
            writer.WriteAttributeString("Cell", Cell.Label.ToString());
            writer.WriteAttributeString("CellPosX", Cell.PositionPxl().X.ToString());
            writer.WriteAttributeString("CellPosY", Cell.PositionPxl().Y.ToString());
            writer.WriteAttributeString("Frame", Frame.GUID.ToString());
            writer.WriteAttributeString("DateTime", DateTime.ToString());
            writer.WriteEndElement();
        }
    }
}
