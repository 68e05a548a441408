using System;
using System.Collections.Generic;
using System.Linq;
using RENRIVAN.HstudioNG.Models.Legacy;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// A correction that deletes the whole track running through Cell once tracking has run.
    /// </summary>
    public class Remove : TrackCorrection
    {
        public Remove(ModelFrame frame, ModelCell cell, DateTime dateTime) : base(frame, cell, dateTime)
        {
        }

        public override object Clone()
        {
            return new Remove(Frame, Cell, DateTime);
        }

        public override void ExecutePreTracking(TrackingScores trackingScores)
        {
        }
        
        /// <summary>
        /// Only the cell's first track id is used. Returns false only when that id has no track. A
        /// cell that no longer exists returns true, so it does not make tracking fail.
        /// </summary>
        public override bool ExecutePostTracking(Dictionary<ModelCell, List<int>> modelCellTrackIds, Dictionary<int, CellTrack> cellTracks, bool trackingUpdated, List<TrackedCell> trackedCells)
        {
            bool cellTrackFound = false;

            // Find model cell in dictionary
            ModelCell modelCellKey = modelCellTrackIds.Keys.SingleOrDefault(c => c.Label == Cell.Label && c.Frame.GUID == Cell.Frame.GUID);

            if (modelCellKey != null)
            {
                List<int> CellTrackIds = modelCellTrackIds[modelCellKey];
                
                int key = CellTrackIds.First();
                CellTrack associatedTrack = null;
                if (cellTracks.TryGetValue(key, out associatedTrack))
                {
                    cellTrackFound = true;
                }
                else
                {
                    return false;
                }

                // These steps run before cellTracks.Remove, so key still names a live track while
                // its mothers and model cells are cleaned up.
                if (cellTrackFound)
                {
                    // 1) Remove this track from the daughters of its mothers
                    RemoveDaughterFromMothers(modelCellTrackIds, cellTracks, key);

                    // 2) Remove this cell track from all cells in its list
                    RemoveModelCellTrackId(modelCellTrackIds, associatedTrack);

                    // 3) Delete (dereference for garbage collection) this cell track
                    cellTracks.Remove(key);
                    // Listeners are notified only when a track was actually deleted.
                    OnCellTracksListChanged(true);
                }

            }
            // Cell to be removed does not exist (its either somewhere else in after tracking and the remove has been overridden, or it has since been removed/flipped and the new dataset is being resent to the cell tracker for re-tracking)
            else
            {
                if(Cell != null)
                    Console.WriteLine("Tracking - Remove: cell " + Cell.Label + " in frame" + Cell.Frame.Number + " no longer exists during post-track");
                else
                    Console.WriteLine("Tracking - Remove: source cell is null during post-track");

                return true; // dont cause tracking to fail because of a post-track failure
            }

            return true;
        }

        /// <summary>
        /// Rebinds Cell to the current segmentation of Frame. If no match is found, Cell is left as
        /// it was and the method returns false.
        /// </summary>
        public override bool Update(SortedDictionary<ModelFrame, IntFrameData> frameData)
        {
            bool OriginalReferencesFound = false;

            List<ModelCell> cells = frameData[Frame].Segmentation.Cells;

            ModelCell updatedCell = ModelCell.FindMatchingModelCell(Cell, cells);

            if (updatedCell != null)
            {
                Cell = updatedCell;
                OriginalReferencesFound = true;
            }

            return OriginalReferencesFound;
        }

        /// <summary>
        /// Drops every existing correction whose Cell, or a Flip's SourceCell2, lies anywhere on
        /// the removed lineage, matched by label and frame GUID. A correction matching several
        /// points is queued several times, and the later List.Remove calls then find nothing.
        /// </summary>
        public override void Override(List<TrackCorrection> existingCorrections, Dictionary<ModelCell, List<int>> modelCellTrackIds, Dictionary<int, CellTrack> cellTracks)
        {
            List<TrackCorrection> toDelete = new List<TrackCorrection>();

            ModelCell cellKey = modelCellTrackIds.Keys.SingleOrDefault(c => c.Label == Cell.Label && c.Frame.GUID == Cell.Frame.GUID);

            if (cellKey != null)
            {
                List<int> cellTrackIds = modelCellTrackIds[cellKey];
                int cellLineageId = cellTrackIds.First(); // there should only be one lineage after running corrections before tracking
                CellTrack lineageTrack = null;
                if (cellTracks.TryGetValue(cellLineageId, out lineageTrack))
                {
                    // Remove old corrections - for now, I dont think that any other corrections really penalize removing a corrections. Provided all the other corrections were assessed properly, removing a cell to be tracked is not limited.
                    foreach (TrackCorrection correction in existingCorrections)
                    {
                        foreach (TrackPoint point in lineageTrack.Track)
                        {
                            if (point.Cell.Label == correction.Cell.Label && point.Frame.GUID == correction.Cell.Frame.GUID)
                                toDelete.Add(correction);

                            if (correction.GetType() == typeof(Flip) && point.Cell.Label == ((Flip)correction).SourceCell2.Label && point.Frame.GUID == ((Flip)correction).SourceCell2.Frame.GUID)
                                toDelete.Add(correction);
                        }

                    }

                    toDelete.ForEach(c => existingCorrections.Remove(c));
                }
                else
                {
                    Console.WriteLine("Tracking - Did not find track id for remove during Override");
                }
                
            }
            else
            {
                Console.WriteLine("Tracking - Did not find any tracks for this model cell during Remove Override");
            }
        }

        public override TrackDependence IsDependentOnTrack(ModelCell cell, CellTrack cellTrack, Dictionary<int, CellTrack> cellTracks)
        {
            // a remove correction is neither dependent nor codepentant on a track
            return TrackDependence.Neutral;
        }

        public override void WriteToXml(System.Xml.XmlTextWriter writer)
        {
            writer.WriteStartElement("Remove");
            writer.WriteAttributeString("Cell", Cell.Label.ToString());
            writer.WriteAttributeString("CellPosX", ModelCellTools.PositionPxl(Cell).X.ToString());
            writer.WriteAttributeString("CellPosY", ModelCellTools.PositionPxl(Cell).Y.ToString());
            writer.WriteAttributeString("Frame", Frame.GUID.ToString());
            writer.WriteAttributeString("DateTime", DateTime.ToString());
            writer.WriteEndElement();
        }
    }
}
