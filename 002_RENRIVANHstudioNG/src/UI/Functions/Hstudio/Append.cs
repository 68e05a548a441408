/*
 * Records a manual correction that links a base cell in one frame to an append cell in another,
 * and applies it on both sides of a tracking run. Before tracking it calls the inherited helpers
 * to force a migration from the base cell to the append cell and to drop the competing apoptosis,
 * disappearance and mitosis scores of the base cell and the appearance score of the append cell.
 * After tracking it edits the shared track dictionaries, either merging the two cells' tracks or
 * cutting the base track and continuing it with the append cell. Update rebinds both cells after
 * segmentation changes, IsDependentOnTrack reports whether a track relies on this link, and
 * WriteToXml serializes it.
 */
using RENRIVAN.HstudioNG.Models.Legacy;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class Append : TrackCorrection
    {
        /// <summary>
        /// Target side of the link; the source frame and cell are the inherited Frame and Cell set
        /// by the base constructor.
        /// </summary>
        private ModelFrame AppendFrame { get; set; }
        private ModelCell AppendCell { get; set; }

        public Append(ModelFrame baseFrame, ModelFrame appendFrame, ModelCell baseCell, ModelCell appendCell, DateTime dateTime):base(baseFrame, baseCell, dateTime)
        {
            AppendFrame = appendFrame;
            AppendCell = appendCell;
        }

        public override object Clone()
        {
            // The clone refers to the same frame and cell objects and keeps the original
            // timestamp.
            return new Append(Frame, AppendFrame, Cell, AppendCell, DateTime);
        }

        public override void ExecutePreTracking(TrackingScores trackingScores)
        {
            // The scores object is kept on the instance before the inherited helpers below are
            // called.
            TrackingScores = trackingScores;
            // The append cell is passed as a one-element list.
            EnforceMigration(Frame, AppendFrame, Cell, new List<ModelCell> { AppendCell });
            RemoveApoptosisScore(Frame, Cell);
            RemoveDisappearanceScore(Frame, Cell);
            RemoveMitosisScore(Frame, Cell);
            RemoveAppearanceScore(AppendFrame, AppendCell);
        }

        public override bool ExecutePostTracking(Dictionary<ModelCell, List<int>> modelCellTrackIds, Dictionary<int, CellTrack> cellTracks, bool trackingUpdated, List<TrackedCell> trackedCells)
        {
            // Keys are matched by label and frame GUID rather than by reference, and
            // SingleOrDefault throws if more than one key matches.
            var sourceTrackCell = modelCellTrackIds.Keys.SingleOrDefault(c => c.Label == Cell.Label && c.Frame.GUID == Cell.Frame.GUID);

            if (sourceTrackCell != null)
            {
                var sourceTrackIds = modelCellTrackIds[sourceTrackCell];
                // When the append cell has no track, the else branch below splits the source track
                // instead of merging.
                var appendTrackCell = modelCellTrackIds.Keys.SingleOrDefault(c => c.Label == AppendCell.Label && c.Frame.GUID == AppendCell.Frame.GUID);
                if (appendTrackCell != null)
                {
                    var appendTrackIds = modelCellTrackIds[appendTrackCell];
                    // The source cell can lie on several tracks, and each one is processed in
                    // turn.
                    foreach (var trackId in sourceTrackIds)
                    {
                        CellTrack sourceTrack = null;
                        if (cellTracks.TryGetValue(trackId, out sourceTrack))
                        {
                            CellTrack appendCellTrack = null;
                            // Only the first track id of the append cell is used as the merge
                            // partner.
                            if (cellTracks.TryGetValue(appendTrackIds.First(), out appendCellTrack))
                            {
                                // Both cells already share this track, so there is nothing to
                                // join.
                                if (appendCellTrack.TrackId == sourceTrack.TrackId)
                                    continue;

                                //find the index of the cells in tracks
                                var sourceIdx = sourceTrack.Track.FindIndex(t => t.Cell == Cell && t.Frame == Frame);
                                // Both positions must be found before any track is edited.
                                var appendIdx = appendCellTrack.Track.FindIndex(t => t.Cell == AppendCell && t.Frame == AppendFrame);

                                //combine tracks here
                                if (sourceIdx != -1 && appendIdx != -1)
                                {
                                    //are we appending to our mother?
                                    //if that's the case then because of how appendCellTrack is created, we need to also delete it from
                                    //its relationship mapping, since we're prepending!
                                    if (appendIdx == 0 && cellTracks.Where(t => t.Value.ChildrenTrackIds.Contains(appendCellTrack.TrackId)).Count() > 0)
                                        RemoveDaughterFromMothers(modelCellTrackIds, cellTracks, appendCellTrack.TrackId);

                                    //do the tracks intersect up front or in the middle? (track not ending at the moment of adding)
                                    if (sourceIdx < sourceTrack.Track.Count - 1)
                                        AddNewCellTrackFromPart(modelCellTrackIds, cellTracks, sourceTrack, sourceIdx + 1, sourceTrack.Track.Count() - sourceIdx - 1, true);

                                    //append the other track
                                    AppendTrack(modelCellTrackIds, cellTracks, sourceTrack, appendCellTrack, false);

                                    // After a successful merge the loop moves on to the next
                                    // source track.
                                    continue;
                                }

                                //We could not find the cell in neither tracks - notify in console
                                if (sourceIdx == -1 && Cell != null && sourceTrack != null)
                                    Console.WriteLine($"Tracking - Append: Cell {Cell.Label} does not exist in source track {sourceTrack.TrackId}");
                                if (appendIdx == -1 && Cell != null && appendCellTrack != null)
                                    Console.WriteLine($"Tracking - Append: Cell {Cell.Label} does not exist in append track {appendCellTrack.TrackId}");

                                // Reached only when a position was missing, and no dictionary was
                                // changed on this path.
                                return false;
                            }
                            else
                            {
                                // When the append cell's track id is absent from cellTracks, a
                                // single-point track is created with the next free id: for keys
                                // {0, 3, 7} it gets 8, and for an empty dictionary it gets 0.
                                var track = new CellTrack(cellTracks.Any() ? cellTracks.Keys.Max() + 1 : 0, new List<TrackPoint> { new TrackPoint(AppendFrame, AppendCell) }, false);
                                cellTracks.Add(track.TrackId, track);
                                // The new id is added to the cell's existing list, or a new list
                                // is created for it.
                                if (modelCellTrackIds.ContainsKey(AppendCell))
                                    modelCellTrackIds[AppendCell].Add(track.TrackId);
                                else
                                    modelCellTrackIds.Add(AppendCell, new List<int> { track.TrackId });
                            }
                        }
                        else
                        {
                            // A source track id with no entry in cellTracks aborts post-tracking
                            // with false.
                            Console.WriteLine($"Tracking - Append: base track (track id {trackId}) no longer exists during post-track");
                            return false;
                        }
                    }
                }
                else
                {
                    //In this case we want to split the track. The remainder of the base track (or rather the track that the base cell is in) will go to the append cell.
                    foreach (var trackId in sourceTrackIds)
                    {
                        CellTrack sourceTrack = null;
                        if (cellTracks.TryGetValue(trackId, out sourceTrack))
                        {
                            // Split branch: locate the source cell on this track; tracks that lack
                            // it are left unchanged.
                            var sourceIdx = sourceTrack.Track.FindIndex(t => t.Cell == Cell && t.Frame == Frame);
                            if (sourceIdx != -1)
                            {
                                //tracks we just remove stuff for
                                RemoveModelCellTrackIdRange(modelCellTrackIds, sourceTrack, sourceIdx + 1, sourceTrack.Track.Count - sourceIdx - 1);
                                // The mapping entries for the tail were dropped first, while those
                                // points were still on the track. For a track of 5 points with
                                // sourceIdx 1, the range starts at 2 with count 3, removing points
                                // 2, 3 and 4.
                                sourceTrack.Track.RemoveRange(sourceIdx + 1, sourceTrack.Track.Count - sourceIdx - 1);

                                //now add append cell as next track point
                                var appendTrackPoint = new TrackPoint(AppendFrame, AppendCell);
                                // The append cell now directly follows the source cell on the same
                                // track.
                                sourceTrack.Track.Add(appendTrackPoint);
                                // Keeps modelCellTrackIds in step with the new track point.
                                AddModelCellTrackId(modelCellTrackIds, appendTrackPoint, sourceTrack.TrackId);

                                //Since we've cut off the track, we need to set it as no division!
                                sourceTrack.SetNoDivision();
                            }
                        }
                        else
                        {
                            Console.WriteLine($"Tracking - Append: source track (track id {trackId}) no longer exists during post-track");
                            return false;
                        }
                    }
                }
            }
            else
            {
                // A source cell that has vanished returns true after logging, so the missing link
                // does not fail post-tracking.
                if (Cell != null)
                    Console.WriteLine($"Tracking - Append: source cell ({Cell.Label}) no longer exists during post-track");
                else
                    Console.WriteLine($"Tracking - Append: source cell is null during post-track");
                return true;
            }

            return true;
        }

        public override bool Update(SortedDictionary<ModelFrame, IntFrameData> frameData)
        {
            // Stays false unless both cells are found again.
            bool result = false;
            List<ModelCell> baseCells = frameData[Frame].Segmentation.Cells;
            List<ModelCell> appendCells = frameData[AppendFrame].Segmentation.Cells;

            // Both cells are looked up again in the current segmentation of their frames, and the
            // fields are replaced only when both matches exist, so a partial match changes
            // nothing.
            ModelCell baseCell = ModelCell.FindMatchingModelCell(Cell, baseCells);
            ModelCell appendCell = ModelCell.FindMatchingModelCell(AppendCell, appendCells);

            if (baseCell != null && appendCell != null)
            {
                Cell = baseCell;
                AppendCell = appendCell;
                result = true;
            }

            return result;
        }
				/// <summary>
				/// Answers TrackToExist only when the track holds the base cell immediately
				/// followed by the append cell, checked from whichever end the given cell matches.
				/// Every other case returns Neutral, unless the given cell is one of the pair but
				/// missing from the track.
				/// </summary>
				public override TrackDependence IsDependentOnTrack(ModelCell cell, CellTrack track, Dictionary<int, CellTrack> cellTracks)
        {
            try
            {
                if (Frame.GUID == cell.Frame.GUID && Cell.Label == cell.Label)
                {
                    // SingleOrDefault throws when the cell appears more than once, and that
                    // exception is also logged and rethrown below.
                    var trackPoint = track.Track.SingleOrDefault(t => t.Frame.GUID == cell.Frame.GUID && t.Cell.Label == cell.Label);
                    if (trackPoint != null)
                    {
                        // When the base cell ends the track, it has no successor that could be the
                        // append cell.
                        if (trackPoint != track.Track.Last())
                        {
                            var trackPointIndex = track.Track.IndexOf(trackPoint);
                            // Safe to index here because the point is known not to be the last
                            // one.
                            var trackPointAfter = track.Track[trackPointIndex + 1];
                            if (trackPointAfter.Frame.GUID == AppendFrame.GUID && trackPointAfter.Cell.Label == AppendCell.Label)
                                return TrackDependence.TrackToExist;
                        }
                        else
                            return TrackDependence.Neutral;
                    }
                    else
                        throw new System.ArgumentException("Tracking - Cell argument didn't exist in the track argumenmt");
                }
                else if (AppendFrame.GUID == cell.Frame.GUID && AppendCell.Label == cell.Label)
                {
                    var trackPoint = track.Track.SingleOrDefault(t => t.Frame.GUID == cell.Frame.GUID && t.Cell.Label == cell.Label);
                    if (trackPoint != null)
                    {
                        // When the append cell starts the track, it has no predecessor that could
                        // be the base cell.
                        if (trackPoint != track.Track.First())
                        {
                            var trackPointIndex = track.Track.IndexOf(trackPoint);
                            // Safe to index here because the point is known not to be the first
                            // one.
                            var trackPointBefore = track.Track[trackPointIndex - 1];
                            if (trackPointBefore.Frame.GUID == Frame.GUID && trackPointBefore.Cell.Label == Cell.Label)
                                return TrackDependence.TrackToExist;
                        }
                        else
                            return TrackDependence.Neutral;
                    }
                    else
                        throw new System.ArgumentException("Tracking - Cell argument didn't exist in the track argumenmt");
                }
            }
						catch (Exception ex)
            {
                Console.WriteLine("Tracking - Failed to check for dependence in Append. " + ex.Message);
                // The exception is logged, then rethrown with its original stack trace, so callers
                // still see the failure.
                throw;
            }

            // Reached when the cell matches neither side of the link, or matches one side but its
            // neighbour is not the other cell.
            return TrackDependence.Neutral;
        }
				
		/// <summary>
		/// Writes one Append element holding labels, pixel positions and frame GUIDs for both
		/// cells, plus the timestamp.
		/// </summary>
		public override void WriteToXml(XmlTextWriter writer)
        {
            writer.WriteStartElement("Append");
            writer.WriteAttributeString("SourceCell", Cell.Label.ToString());
            // PositionPxl is computed separately for the X and Y attributes.
            writer.WriteAttributeString("SourceCellPosX", ModelCellTools.PositionPxl(Cell).X.ToString());
            writer.WriteAttributeString("SourceCellPosY", ModelCellTools.PositionPxl(Cell).Y.ToString());
            writer.WriteAttributeString("SourceFrame", Frame.GUID.ToString());
            writer.WriteAttributeString("AppendFrame", AppendFrame.GUID.ToString());
            writer.WriteAttributeString("AppendCell", AppendCell.Label.ToString());
            writer.WriteAttributeString("AppendCellPosX", ModelCellTools.PositionPxl(AppendCell).X.ToString());
            writer.WriteAttributeString("AppendCellPosY", ModelCellTools.PositionPxl(AppendCell).Y.ToString());
            // DateTime.ToString without arguments formats the timestamp with the current culture.
            writer.WriteAttributeString("DateTime", DateTime.ToString());
            writer.WriteEndElement();
        }
    }
}
