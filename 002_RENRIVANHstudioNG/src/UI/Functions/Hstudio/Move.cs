using System;
using System.Collections.Generic;
using System.Linq;
using RENRIVAN.HstudioNG.Models.Legacy;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// A correction that links PreviousCell in PreviousFrame to CellToMoveTo in FrameToMoveIn.
    /// PreviousFrame and PreviousCell only wrap base Frame and Cell, so setting either also changes
    /// what Clone, Override and the XML output use.
    /// </summary>
    public class Move : TrackCorrection
    {
        private ModelFrame PreviousFrame
        {
            get { return base.Frame; }
            set { base.Frame = value; }
        }

        private ModelCell PreviousCell
        {
            get { return base.Cell; }
            set { base.Cell = value; }
        }

        private ModelFrame FrameToMoveIn { get; set; }
        private ModelCell CellToMoveTo { get; set; }
        
        /// <summary>
        /// Picks the branch in ExecutePostTracking when the target is not the first point of its
        /// track, and whether anything happens when the source cell has no track id at all.
        /// </summary>
        private bool FirstCellMove { get; set; }

        public Move(ModelFrame previousFrame, ModelFrame frameToMoveIn, ModelCell previousCell, ModelCell cellToMoveTo, DateTime dateTime, bool firstCellMove) : base(previousFrame, previousCell, dateTime)
        {
            FrameToMoveIn = frameToMoveIn;
            CellToMoveTo = cellToMoveTo;
            FirstCellMove = firstCellMove;
        }

        /// <summary>
        /// The constructor takes both frames first and then both cells, which is not the order the
        /// members are declared in.
        /// </summary>
        public override object Clone()
        {
            return new Move(Frame, FrameToMoveIn, Cell, CellToMoveTo, DateTime, FirstCellMove);
        }

        /// <summary>
        /// Any existing Move or other correction on the same Cell is replaced by this one, but
        /// AddTrack and NoDivide corrections on that cell are kept. Cells are compared with ==
        /// here, not by label and frame GUID as in ExecutePostTracking.
        /// </summary>
        public override void Override(List<TrackCorrection> existingCorrections, Dictionary<ModelCell, List<int>> modelCellTrackIds, Dictionary<int, CellTrack> cellTracks)
        {
            // Matches are collected first because removing from existingCorrections while its
            // Where query is being enumerated would throw InvalidOperationException.
            List<TrackCorrection> toDelete = new List<TrackCorrection>();

            // Dont let any old corrections with the same PreviousCell persist (for example, another move or deathevent)
            foreach (var correction in existingCorrections.Where(c => !(c is AddTrack) && !(c is NoDivide) && c.Cell == Cell)) // should only be old move corrections or deathevents
            {
                toDelete.Add(correction);
            }

            // Remove old corrections
            toDelete.ForEach(c => existingCorrections.Remove(c));
        }

        /// <summary>
        /// The migration limit is set before the scores are removed, so that PreviousCell's only
        /// remaining way forward is into CellToMoveTo.
        /// </summary>
        public override void ExecutePreTracking(TrackingScores trackingScores)
        {
            // Assign the trackingscores variable so you can access it in post-tracking
            TrackingScores = trackingScores;
            
            // Don't allow anything to migrate (overriding in earlier correstions is the same thing for now)
            EnforceMigration(PreviousFrame, FrameToMoveIn, PreviousCell, new List<ModelCell>() { CellToMoveTo });
            
            // Only need to remove old costs if the cell was appearing/disappearing/mitosing/merging before or after the move

            // Since nothing can migrate into a cell that performs a move (during the next round of tracking), we dont have to worry about the mitosis or appearance score removal + re configuration for the FrameToMoveIn and CellToMoveTo

            RemoveApoptosisScore(PreviousFrame, PreviousCell);
            RemoveDisappearanceScore(PreviousFrame, PreviousCell);
            RemoveMitosisScore(PreviousFrame, PreviousCell);

            // CellToMoveTo must not start a new track, so it can only be reached from
            // PreviousCell.
            RemoveAppearanceScore(FrameToMoveIn, CellToMoveTo);
        }

        /// <summary>
        /// Returns false when a track id has no entry in cellTracks, or when either cell is missing
        /// from its track. Returns true without changing anything when Cell has no key and
        /// FirstCellMove is false.
        /// </summary>
        public override bool ExecutePostTracking(Dictionary<ModelCell, List<int>> modelCellTrackIds, Dictionary<int, CellTrack> cellTracks, bool trackingUpdated, List<TrackedCell> trackedCells)
        {
            // Keys are matched by label and frame GUID rather than by the object itself.
            // SingleOrDefault throws if two keys share both values.
            ModelCell cellKey = modelCellTrackIds.Keys.SingleOrDefault(c => c.Label == Cell.Label && c.Frame.GUID == Cell.Frame.GUID);

            if (cellKey != null)
            {
                List<int> cellTrackIds = modelCellTrackIds[cellKey];
                ModelCell cellToMoveToKey = modelCellTrackIds.Keys.SingleOrDefault(c => c.Label == CellToMoveTo.Label && c.Frame.GUID == CellToMoveTo.Frame.GUID);
                if (cellToMoveToKey != null)
                {
                    List<int> cellToMoveTocellTrackIds = modelCellTrackIds[cellToMoveToKey];

                    // Only the first track id of each cell is used in this branch. Any further ids
                    // are ignored.
                    int lineageId = cellTrackIds.First();
                    CellTrack sourceCellTrack = null;
                    if(cellTracks.TryGetValue(lineageId, out sourceCellTrack))
                    {
                        CellTrack targetCellTrack = null;
                        if(cellTracks.TryGetValue(cellToMoveTocellTrackIds.First(), out targetCellTrack))
                        {
                            // When both cells are already on the same track there is nothing to
                            // relink, and the method returns true.
                            if (targetCellTrack.TrackId != sourceCellTrack.TrackId)
                            {
                                int sourceCellIndex = sourceCellTrack.Track.FindIndex(t => t.Cell == PreviousCell && t.Frame == PreviousFrame);
                                int targetCellIndex = targetCellTrack.Track.FindIndex(t => t.Cell == CellToMoveTo && t.Frame == FrameToMoveIn);

                                // Make sure both cells were found
                                if (sourceCellIndex != -1 && targetCellIndex != -1)
                                {
                                    // It makes it a FirstCellMove if either the targetcell is birthing another cell (FirstCellMove = false), or if its original marked as a FirstCellMove (FirstCellMove = true)
                                    // Source cell is birthing its firmo cell
                                    if (targetCellIndex == 0)
                                    {
                                        // Remove the targetCell from its mother's daughters (and the mothers new divisions will be the sourceCell's firmo track at the proper index)
                                        if (cellTracks.Where(t => t.Value.ChildrenTrackIds.Contains(targetCellTrack.TrackId)).Count() > 0)
                                        {
                                            // This runs while the target track id still exists,
                                            // because that id is removed at the end of this
                                            // branch.
                                            RemoveDaughterFromMothers(modelCellTrackIds, cellTracks, targetCellTrack.TrackId);
                                        }

                                        // Make sourceCell's trackIds the targetCell's, for all of targetCell's model cells
                                        ReplaceModelCellTrackIds(modelCellTrackIds, targetCellTrack, sourceCellTrack.TrackId);

                                        // If necessary, add a new track with the rest of sourcecell's old track!
                                        if (sourceCellTrack.Track.Count > sourceCellIndex + 1)
                                        {
                                            // Example: 5 points and sourceCellIndex 2 gives a new
                                            // track from index 3 with 5 - 2 - 1 = 2 points.
                                            AddNewCellTrackFromPart(modelCellTrackIds, cellTracks, sourceCellTrack, sourceCellIndex + 1, sourceCellTrack.Track.Count - (sourceCellIndex) - 1, true);
                                        }

                                        // Assign missing variables to source cell track object
                                        sourceCellTrack.Disappears = targetCellTrack.Disappears;
                                        // The target's points now end the source track, so the
                                        // source track takes over the target's disappearance and
                                        // children.
                                        sourceCellTrack.SetDivision(targetCellTrack.ChildrenTrackIds);
                                        sourceCellTrack.Track.AddRange(targetCellTrack.Track);

                                        // Remove the targetCell track
                                        cellTracks.Remove(targetCellTrack.TrackId);
                                    }
                                    // Target cell is birthing a new cell
                                    else if (FirstCellMove)
                                    {
                                        // Remove the first cell in target cell track and replace it with the sourcecell
                                        RemoveModelCellTrackIdRange(modelCellTrackIds, targetCellTrack, 0, 1);
                                        targetCellTrack.Track.RemoveAt(0);
                                        // The source track keeps only its first point, which now
                                        // opens the target track. The whole source track is then
                                        // dropped.
                                        targetCellTrack.Track.Insert(0, sourceCellTrack.Track.First());
                                        RemoveModelCellTrackId(modelCellTrackIds, sourceCellTrack);
                                        cellTracks.Remove(sourceCellTrack.TrackId);
                                    }
                                    // Source cell is not giving birth to another cell, and target cell is not giving birth to another cell and target cell is not first cell move
                                    else
                                    {
                                        // If necessary, add a new track with the rest of sourcecell's old track! (since there are no more daughters being birth in the formerly targetCell at day 0)
                                        if (sourceCellTrack.Track.Count > sourceCellIndex + 1)
                                        {
                                            AddNewCellTrackFromPart(modelCellTrackIds, cellTracks, sourceCellTrack, sourceCellIndex + 1, sourceCellTrack.Track.Count - (sourceCellIndex) - 1, true);
                                        }
                                        else // Remove some of the non-connected track from the old cell so we can add the correct segment from the target
                                        {
                                            sourceCellTrack.Track.RemoveRange(sourceCellIndex + 1, (sourceCellTrack.Track.Count - (sourceCellIndex)) - 1);
                                        }
                                        
                                        // Grab Target's new track info!

                                        AddModelCellTrackIdRange(modelCellTrackIds, targetCellTrack.Track.GetRange(targetCellIndex, targetCellTrack.Track.Count - targetCellIndex), sourceCellTrack.TrackId);
                                        sourceCellTrack.Track.AddRange(targetCellTrack.Track.GetRange(targetCellIndex, targetCellTrack.Track.Count - targetCellIndex));

                                        RemoveModelCellTrackIdRange(modelCellTrackIds, targetCellTrack, targetCellIndex, targetCellTrack.Track.Count - targetCellIndex);
                                        targetCellTrack.Track.RemoveRange(targetCellIndex, targetCellTrack.Track.Count - targetCellIndex);

                                        // Assign missing variables to source cell track object
                                        sourceCellTrack.Disappears = targetCellTrack.Disappears;
                                        sourceCellTrack.SetDivision(targetCellTrack.ChildrenTrackIds);

                                        // The target track now ends just before targetCellIndex,
                                        // so it is marked as disappearing with no division.
                                        targetCellTrack.Disappears = true;

                                        targetCellTrack.SetNoDivision();
                                    }
                                }
                                else
                                {
                                    if (sourceCellIndex == -1 && PreviousCell != null)
                                        Console.WriteLine("Tracking - Move: Cell to move from (label: " + PreviousCell.Label + ") not found in source track");
                                    if (targetCellIndex == -1 && CellToMoveTo != null)
                                        Console.WriteLine("Tracking - Move: Cell to move from (label: " + CellToMoveTo.Label + ") not found in source track");

                                    return false;
                                }
                            }
                        }
                        // Target cell did not already have a track, make a new track for it
                        else
                        {
                            // The new id is the largest key plus 1, or 0 when cellTracks is empty;
                            // for example, keys {0, 3, 7} give 8. The source track is not changed
                            // here.
                            CellTrack newLineageTrack = new CellTrack(cellTracks.Any() ? cellTracks.Keys.Max() + 1 : 0, new List<TrackPoint>() { new TrackPoint(FrameToMoveIn, CellToMoveTo) }, true);
                            cellTracks.Add(newLineageTrack.TrackId, newLineageTrack);
                            // This appends to any ids CellToMoveTo already has instead of
                            // replacing them.
                            if(modelCellTrackIds.ContainsKey(CellToMoveTo))
                            {
                                modelCellTrackIds[CellToMoveTo].Add(newLineageTrack.TrackId);
                            }
                            // Instantiate the list of lineages
                            else
                            {
                                modelCellTrackIds.Add(CellToMoveTo, new List<int>() { newLineageTrack.TrackId });
                            }
                        }
                            
                    }
                    else
                    {
                        Console.WriteLine("Tracking - Move: source cell track (id: " + lineageId + ") does not exist");
                        return false;
                    }
                }
                // All cells being tracked to CellToMoveTo should be modified!
                else
                {
                    // Every track through PreviousCell is cut after it and then ends at
                    // CellToMoveTo. Example: 5 points with p = 1 removes 3 points, then adds
                    // CellToMoveTo as the third point. Tracks that do not contain PreviousCell are
                    // skipped.
                    foreach (var cellTrackId in cellTrackIds)
                    {
                        CellTrack cellTrack = null;
                        if (cellTracks.TryGetValue(cellTrackId, out cellTrack))
                        {
                            int cellIndex = cellTrack.Track.FindIndex(t => t.Cell == PreviousCell && t.Frame == PreviousFrame);
                            if (cellIndex != -1)
                            {
                                // Remove all track points after PreviousCell (seeing as PreviousCell is about to be moved to a new cell location)
                                RemoveModelCellTrackIdRange(modelCellTrackIds, cellTrack, cellIndex + 1, cellTrack.Track.Count - cellIndex - 1);
                                // Remove all trackpoints pertaining to the Cell BEFORE it moves to CellToMoveTo
                                cellTrack.Track.RemoveRange(cellIndex + 1, cellTrack.Track.Count - cellIndex - 1);

                                TrackPoint newTrackPoint = new TrackPoint(FrameToMoveIn, CellToMoveTo);
                                cellTrack.Track.Add(newTrackPoint);
                                AddModelCellTrackId(modelCellTrackIds, newTrackPoint, cellTrack.TrackId);

                                // The track now ends at CellToMoveTo, so any division it had is
                                // dropped.
                                cellTrack.SetNoDivision();
                            }
                        }
                        else
                        {
                            Console.WriteLine("Tracking - Move: source cell track (id: " + cellTrackId + ") does not exist");
                            return false;
                        }
                    }
                }
            }
            else
            {
                // With no key for Cell, only a FirstCellMove changes anything.
                if (FirstCellMove)
                {
                    // Theres no source cell (an event happened on the CellToMotveTo model cell since PreviousCell has no known track id, but we can change the tracked id for the original source cell to be the PreviousCell so all tracking events pertaining to such
                    // will be properly assessed during scoring, etc
                    // In existing trackings involving this move, we want to change the original track (so that the PreviousCell and spaced before and after it will be split into two tracks)
                    ModelCell cellToMoveToKey = modelCellTrackIds.Keys.SingleOrDefault(c => c.Label == CellToMoveTo.Label && c.Frame.GUID == CellToMoveTo.Frame.GUID);
                    if (cellToMoveToKey != null)
                    {
                        foreach (var targetCellTrackId in modelCellTrackIds[cellToMoveToKey])
                        {
                            CellTrack targetCellTrack = null;
                            if (cellTracks.TryGetValue(targetCellTrackId, out targetCellTrack))
                            {
                                // The point is found by frame alone, so whichever cell this track
                                // held in PreviousFrame is the one replaced.
                                int targetCellIndex = targetCellTrack.Track.FindIndex(t => t.Frame == PreviousFrame);
                                if (targetCellIndex != -1)
                                {
                                    // Assign the PreviousCell to its new track trackpoints and remove from the source cell in model cell trackids
                                    ModelCell oldPreviousCell = targetCellTrack.Track[targetCellIndex].Cell;
                                    // The old cell's key is dropped with all of its track ids, and
                                    // this track's id is added to PreviousCell's ids.
                                    modelCellTrackIds.Remove(oldPreviousCell);
                                    if (modelCellTrackIds.ContainsKey(PreviousCell))
                                    {
                                        modelCellTrackIds[PreviousCell].Add(targetCellTrackId);
                                    }
                                    else
                                    {
                                        modelCellTrackIds.Add(PreviousCell, new List<int>() { targetCellTrackId });
                                    }
                                    TrackPoint newTrackPoint = new TrackPoint(PreviousFrame, PreviousCell);
                                    targetCellTrack.Track[targetCellIndex] = newTrackPoint;

                                    // Update logged track info - for the TrackedCells that have the old previous cell as their Initial Cell, change it to the new one
                                    foreach (TrackedCell tracked in trackedCells.Where(c => c.InitialFrame.GUID == PreviousFrame.GUID && c.InitialCell == oldPreviousCell))
                                    {
                                        tracked.InitialCell = PreviousCell;
                                    }
                                }
                            }
                            else
                            {
                                Console.WriteLine("Tracking - Move: Cell track " + targetCellTrackId + " does not exist during post-track");
                                return false;
                            }
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Rebinds both cells to the current segmentation of their frames. If either has no match,
        /// neither is changed and the method returns false. The frame indexer throws
        /// KeyNotFoundException for a frame missing from frameData.
        /// </summary>
        public override bool Update(SortedDictionary<ModelFrame, IntFrameData> frameData)
        {
            bool OriginalReferencesFound = false;

            List<ModelCell> previousCells = frameData[PreviousFrame].Segmentation.Cells;
            List<ModelCell> toMovecells = frameData[FrameToMoveIn].Segmentation.Cells;

            ModelCell updatedCell = ModelCell.FindMatchingModelCell(Cell, previousCells);
            ModelCell updatedcellToMoveTo = ModelCell.FindMatchingModelCell(CellToMoveTo, toMovecells);

            if (updatedCell != null && updatedcellToMoveTo != null)
            {
                PreviousCell = updatedCell;
                CellToMoveTo = updatedcellToMoveTo;
                OriginalReferencesFound = true;
            }

            return OriginalReferencesFound;
        }
        
        /// <summary>
        /// Returns TrackToExist when the track holds PreviousCell and CellToMoveTo as adjacent
        /// points, matched by frame GUID and label; otherwise returns Neutral. Throws
        /// ArgumentException when cell matches the move but is not on the track. The error is
        /// logged and rethrown with throw so the stack trace is kept.
        /// </summary>
        public override TrackDependence IsDependentOnTrack(ModelCell cell, CellTrack track, Dictionary<int, CellTrack> cellTracks)
        {
            try
            {
                if (Frame.GUID == cell.Frame.GUID && Cell.Label == cell.Label)
                {
                    // find the index of cell in cellTrack. there should be a cell in this case because our corrections run before tracking, and there should be a lineage currently being tracked in this cell track
                    TrackPoint trackPoint = track.Track.SingleOrDefault(t => t.Frame.GUID == cell.Frame.GUID && t.Cell.Label == cell.Label);
                    if (trackPoint != null)
                    {
                        // check if its the last element
                        if (trackPoint != track.Track.Last())
                        {
                            // if not, check if the next cell is the one to move after this one
                            int pointIndex = track.Track.IndexOf(trackPoint);
                            TrackPoint nextTrackPoint = track.Track[pointIndex + 1];
                            if (FrameToMoveIn.GUID == nextTrackPoint.Frame.GUID && CellToMoveTo.Label == nextTrackPoint.Cell.Label)
                            {
                                return TrackDependence.TrackToExist;
                            }
                        }
                    }
                    else
                    {
                        throw new ArgumentException("Tracking - Cell argument didn't exist in the track argumenmt");
                    }
                }
                else if (FrameToMoveIn.GUID == cell.Frame.GUID && CellToMoveTo.Label == cell.Label)
                {
                    // find the index of cell in cellTrack. there should be a cell in this case because our corrections run before tracking, and there should be a lineage currently being tracked in this cell track
                    TrackPoint trackPoint = track.Track.SingleOrDefault(t => t.Frame.GUID == cell.Frame.GUID && t.Cell.Label == cell.Label);
                    if (trackPoint != null)
                    {
                        // check if its the first element
                        if (trackPoint != track.Track.First())
                        {
                            // if not, check if the previous cell is the one moved from
                            int pointIndex = track.Track.IndexOf(trackPoint);
                            TrackPoint previousTrackPoint = track.Track[pointIndex - 1];
                            if (Frame.GUID == previousTrackPoint.Frame.GUID && Cell.Label == previousTrackPoint.Cell.Label)
                            {
                                return TrackDependence.TrackToExist;
                            }
                        }
                    }
                    else
                    {
                        throw new ArgumentException("Tracking - Cell argument didn't exist in the track argumenmt");
                    }
                }
            }
            catch(Exception ex)
            {
                Console.WriteLine("Tracking - Failed to check for dependence in Move. " + ex.Message);
                throw;
            }

            return TrackDependence.Neutral;
        }

        /// <summary>
        /// The element and attribute names form the saved format. DateTime.ToString uses the
        /// current culture, so the text depends on the machine that writes it.
        /// </summary>
        public override void WriteToXml(System.Xml.XmlTextWriter writer)
        {
            writer.WriteStartElement("Move");
            writer.WriteAttributeString("PreviousFrame", PreviousFrame.GUID.ToString());
            writer.WriteAttributeString("PreviousCell", PreviousCell.Label.ToString());
            writer.WriteAttributeString("PreviousCellPosX", ModelCellTools.PositionPxl(PreviousCell).X.ToString());
            writer.WriteAttributeString("PreviousCellPosY", ModelCellTools.PositionPxl(PreviousCell).Y.ToString());
            writer.WriteAttributeString("FrameToMoveIn", FrameToMoveIn.GUID.ToString());
            writer.WriteAttributeString("CellToMoveTo", CellToMoveTo.Label.ToString());
            writer.WriteAttributeString("CellToMoveToPosX", ModelCellTools.PositionPxl(CellToMoveTo).X.ToString());
            writer.WriteAttributeString("CellToMoveToPosY", ModelCellTools.PositionPxl(CellToMoveTo).Y.ToString());
            writer.WriteAttributeString("FirstCellMove", FirstCellMove.ToString());
            writer.WriteAttributeString("DateTime", DateTime.ToString());
            writer.WriteEndElement();
        }
    }
}
