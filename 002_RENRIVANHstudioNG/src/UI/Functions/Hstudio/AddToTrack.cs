/*
 * Records a correction that links a source cell to an ordered chain of later cells so they form
 * one track. Before tracking, ExecutePreTracking rewrites the given TrackingScores so the chain is
 * forced link by link. After tracking, ExecutePostTracking edits the track dictionaries directly:
 * it pulls each chosen cell out of any track that holds it and appends it to the source cell's
 * track. Update rebinds the stored cells to a new segmentation, IsDependentOnTrack reports when a
 * track already contains the links made here, and WriteToXml saves the source cell and each track
 * point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RENRIVAN.HstudioNG.Models.Legacy;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class AddToTrack : TrackCorrection
    {
        /// <summary>
        /// Chosen cells after the source cell, kept sorted by frame creation time. mTrack.First()
        /// and mTrack.Last() are read throughout as the earliest and latest points.
        /// </summary>
        private List<TrackPoint> mTrack;

        public AddToTrack(ModelFrame frame, ModelCell cell, List<TrackPoint> track, DateTime dateTime) :base(frame, cell, dateTime)
        {
            // Sorting here lets callers pass the points in any order. OrderBy builds a new list,
            // so later edits to the caller's list do not reach mTrack, though the TrackPoint
            // objects themselves are shared.
            mTrack = track.OrderBy(t => t.Frame.CreateDateTime).ToList();
        }

        public override object Clone()
        {
            // The list is copied but its TrackPoint objects are not, so Update on the clone also
            // changes the cells this instance sees.
            return new AddToTrack(Frame, Cell, new List<TrackPoint>(mTrack), DateTime);
        }

        public override void ExecutePreTracking(TrackingScores trackingScores)
        {
            TrackingScores = trackingScores;
            // These two hold the previous link of the chain, starting at the source cell, and move
            // forward one point per pass.
            ModelFrame daughterSourceFrame = Frame;
            ModelCell daughterSourceCell = Cell;
            RemoveDisappearanceScore(daughterSourceFrame, daughterSourceCell);

            // For source S and points P1, P2, the first pass forces S to migrate to P1 and removes
            // P1's appearance score and S's disappearance score. The second pass does the same
            // from P1 to P2.
            foreach (TrackPoint trackPoint in mTrack.OrderBy(t => t.Frame.CreateDateTime))
            {
                var frame = trackPoint.Frame;
                var cell = trackPoint.Cell;
                EnforceMigration(daughterSourceFrame, frame, daughterSourceCell, new List<ModelCell>() { cell });
                RemoveAppearanceScore(frame, cell);
                RemoveDisappearanceScore(daughterSourceFrame, daughterSourceCell);
                daughterSourceFrame = frame;
                daughterSourceCell = cell;
            }

            // mTrack must hold at least one point, since Last() throws on an empty sequence. The
            // chain is ended at its last point unless that point is in the latest frame of
            // FramesData, where no later frame exists.
            var lastTrackPoint = mTrack.OrderBy(t => t.Frame.CreateDateTime).Last();
            if (lastTrackPoint.Frame.GUID != TrackingScores.FramesData.Keys.OrderBy(f => f.CreateDateTime).Last().GUID)
            {
                EnforceDisappear(lastTrackPoint.Frame, lastTrackPoint.Cell);
            }
        }

        /// <summary>
        /// Cells are matched by label and frame GUID, not by reference, and SingleOrDefault throws
        /// if two keys match. Returns false when the track data does not fit this correction.
        /// Returns true otherwise, including when the source cell is no longer mapped.
        /// </summary>
        public override bool ExecutePostTracking(Dictionary<ModelCell, List<int>> modelCellTrackIds, Dictionary<int, CellTrack> cellTracks, bool trackingUpdated, List<TrackedCell> trackedCells)
        {
            var sourceCell = modelCellTrackIds.Keys.SingleOrDefault(c => c.Label == Cell.Label && c.Frame.GUID == Cell.Frame.GUID);
            if(sourceCell != null)
            {
                var sourceCellTrackIds = modelCellTrackIds[sourceCell];
                // Added to the current largest key for each track split off below, so two splits
                // in one call get different ids.
                int idOffset = 1;
                CellTrack existingCellTrack = null;
                // Only the source cell's first track id is taken as the track to extend.
                if (sourceCellTrackIds.Any() && cellTracks.TryGetValue(sourceCellTrackIds.First(), out existingCellTrack))
                {
                    // If the chosen path already appears consecutively in that track, nothing is
                    // changed.
                    if (!TrackIsSubsetOf(existingCellTrack, mTrack))
                    {
                        // Points after the source cell become a track of their own, so the
                        // chosen cells follow the source cell directly.
                        var tailTrackPoint = existingCellTrack.Track.FirstOrDefault(t => t.Frame.CreateDateTime > Frame.CreateDateTime);
                        if (tailTrackPoint != null)
                        {
                            SplitTrack(modelCellTrackIds, cellTracks, existingCellTrack, tailTrackPoint.Frame);
                        }
                        // Each chosen point is first removed from every track that holds it, then
                        // appended to existingCellTrack in time order.
                        foreach (var trackPoint in mTrack)
                        {
                            var inTrackCell = modelCellTrackIds.Keys.SingleOrDefault(c => c.Label == trackPoint.Cell.Label && c.Frame.GUID == trackPoint.Frame.GUID);
                            if (inTrackCell != null)
                            {
                                // Enumerates a copy because modelCellTrackIds can change inside
                                // this loop.
                                foreach (var trackId in new List<int>(modelCellTrackIds[inTrackCell]))
                                {
                                    if (cellTracks.TryGetValue(trackId, out CellTrack modifyCellTrack))
                                    {
                                        // The point's position decides the edit: at 0 it starts
                                        // the track, at the end it finishes it, and anywhere else
                                        // the track is cut around it.
                                        int index = modifyCellTrack.Track.FindIndex(t => t.Cell.Label == trackPoint.Cell.Label && t.Frame.GUID == trackPoint.Frame.GUID);
                                        RemoveModelCellTrackIdRange(modelCellTrackIds, modifyCellTrack, index, 1);
                                        // At the start, the track is first detached from any
                                        // mother that lists it as a child. It then loses its first
                                        // point, or is deleted if that was its only point.
                                        if (index == 0)
                                        {
                                            if (cellTracks.Where(t => t.Value.ChildrenTrackIds.Contains(modifyCellTrack.TrackId)).Count() > 0)
                                            {
                                                RemoveDaughterFromMothers(modelCellTrackIds, cellTracks, modifyCellTrack.TrackId);
                                            }
                                            if (modifyCellTrack.Track.Count > 1)
                                            {
                                                modifyCellTrack.Track.RemoveAt(0);
                                            }
                                            else
                                            {
                                                cellTracks.Remove(modifyCellTrack.TrackId);
                                            }
                                        }
                                        else
                                        {
                                            // Last point: it is dropped, and the shortened track
                                            // now ends with a disappearance and no division.
                                            if (modifyCellTrack.Track.Last().Frame.GUID == trackPoint.Frame.GUID)
                                            {
                                                modifyCellTrack.Track.RemoveAt(index);
                                                modifyCellTrack.SetNoDivision();
                                                modifyCellTrack.Disappears = true;
                                            }
                                            else
                                            {
                                                // Middle point: with A,B,C,D and chosen point C at
                                                // index 2, the original keeps A,B and ends with a
                                                // disappearance, while the new track keeps only D
                                                // under a fresh id. The end-cut flag moves to the
                                                // new track because it now holds the original end.
                                                var splitCellTrack = new CellTrack(modifyCellTrack);
                                                splitCellTrack.TrackId = cellTracks.Any() ? cellTracks.Max(t => t.Key) + idOffset : idOffset;
                                                idOffset++;
                                                RemoveModelCellTrackIdRange(modelCellTrackIds, modifyCellTrack, index,
                                                    splitCellTrack.Track.Count() - index);
                                                modifyCellTrack.Track.RemoveRange(index, splitCellTrack.Track.Count() - index);
                                                modifyCellTrack.SetNoDivision();
                                                modifyCellTrack.Disappears = true;
                                                splitCellTrack.Adjustment = new CellTrackAdjustment { IsEndCut = modifyCellTrack.Adjustment.IsEndCut };
                                                modifyCellTrack.Adjustment.IsEndCut = false;
                                                //the entire new track must be removed as it gets split into two for the add to track
                                                //this is ok and does not cause data loss as the full track is readded after
                                                //existing segments of the original track 
                                                splitCellTrack.Track.RemoveRange(0, index + 1);
                                                AddModelCellTrackIdRange(modelCellTrackIds, splitCellTrack.Track, splitCellTrack.TrackId);
                                                cellTracks.Add(splitCellTrack.TrackId, splitCellTrack);
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // Returns false at once, and edits already made to both
                                        // dictionaries in this call stay in place.
                                        Console.WriteLine("Tracking - Add to track. Existing track of cell does no longer exist in the cell tracks list. Track (Id= " + trackId + ")");
                                        return false;
                                    }
                                }
                            }

                            AddModelCellTrackIdRange(modelCellTrackIds, new List<TrackPoint>() { trackPoint }, existingCellTrack.TrackId);
                            existingCellTrack.Track.Add(trackPoint);
                        }

                        // The extended track now ends at the last chosen point, so it is marked to
                        // disappear there without dividing.
                        existingCellTrack.Disappears = true;
                        existingCellTrack.SetNoDivision();
                    }
                }
                else
                {
                    // Either the source cell maps to no ids, or its first id no longer names a
                    // track. Both cases count as failure.
                    if (sourceCellTrackIds.Any())
                    {
                        Console.WriteLine("Tracking - Add to track. Original track (Id= " + sourceCellTrackIds.First() + ") does not exist");
                    }
                    else if(Cell != null)
                    {
                        Console.WriteLine("Tracking - Add to track: Cell label " + Cell.Label + " is in the modelcell-track list but the corresponding track-list is empty");
                    }

                    return false;
                }
            }
            else
            {
                // A source cell missing from the map is logged and reported as success (true),
                // with no edits made.
                if (Cell != null)
                {
                    Console.WriteLine("Tracking - Add to track: Cell label " + Cell.Label + " is no longer associated with a track.");
                }
                else
                {
                    Console.WriteLine("Tracking - Add to track: Cell is null");
                }
                return true;
            }

            return true;
        }

        /// <summary>
        /// Returns true only when path appears as a contiguous run in the existing track,
        /// starting at the first point's position. For example, with an existing track A,B,C,D,
        /// path B,C gives true, B,D gives false, and an empty path gives false.
        /// </summary>
        private bool TrackIsSubsetOf(CellTrack existingCellTrack, List<TrackPoint> path)
        {
            if (path.Count() > 0)
            {
                var firstTrackPoint = path.First();
                // SingleOrDefault throws if the track holds the first path point twice.
                var foundTrackPoint = existingCellTrack.Track.SingleOrDefault(t => t.Cell.Label == firstTrackPoint.Cell.Label && t.Frame.GUID == firstTrackPoint.Frame.GUID);
                if (foundTrackPoint != null)
                {
                    int index = existingCellTrack.Track.IndexOf(foundTrackPoint);
                    // This guards GetRange: with track A,B,C,D and path C,D,E, index 2 plus 3
                    // points exceeds 4, so the result is false.
                    if (existingCellTrack.Track.Count() >= index + path.Count())
                    {
                        int pathIndex = 0;
                        bool isSubsetOf = true;
                        foreach (TrackPoint t in existingCellTrack.Track.GetRange(index, path.Count()))
                        {
                            var checkTrackPoint = path[pathIndex++];
                            if (checkTrackPoint.Frame.GUID != t.Frame.GUID || checkTrackPoint.Cell.Label != t.Cell.Label)
                            {
                                isSubsetOf = false;
                                break;
                            }
                        }
                        if (isSubsetOf)
                        {
                            return true;
                        }
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Rebinds the stored cells to the segmentation in frameData through
        /// ModelCell.FindMatchingModelCell. Returns false if the source cell or any point has no
        /// match. Points that do match are still rebound, but if the source is missing no point is
        /// touched. The source Cell is only checked, not replaced, and a frame missing from
        /// frameData makes the indexer throw.
        /// </summary>
        public override bool Update(SortedDictionary<ModelFrame, IntFrameData> frameData)
        {
            bool isValid = true;
            ModelFrame sourceFrame = Frame;
            ModelCell baseCell = Cell;
            var cells = frameData[sourceFrame].Segmentation.Cells;
            var existingCell = ModelCell.FindMatchingModelCell(baseCell, cells);

            if (existingCell != null)
            {
                foreach (TrackPoint t in mTrack)
                {
                    ModelFrame frame = t.Frame;
                    ModelCell cell = t.Cell;
                    var trackCells = frameData[frame].Segmentation.Cells;
                    var matchCell = ModelCell.FindMatchingModelCell(cell, trackCells);
                    if (matchCell != null)
                    {
                        t.Cell = matchCell;
                    }
                    else
                    {
                        isValid = false;
                    }
                }
            }
            else
            {
                isValid = false;
            }
            return isValid;
        }

        /// <summary>
        /// Returns TrackToExist when cell is the source or a chosen cell and track contains that
        /// cell together with its chain neighbours. Otherwise it returns Neutral.
        /// </summary>
        public override TrackDependence IsDependentOnTrack(ModelCell cell, CellTrack track, Dictionary<int,CellTrack> cellTracks)
        {
            try
            {
                if (Frame.GUID == cell.Frame.GUID && Cell.Label == cell.Label
                    || mTrack.Select(t => t.Cell).SingleOrDefault(c => c.Frame.GUID == cell.Frame.GUID && c.Label == cell.Label) != null)
                {
                    var dependentCells = new List<ModelCell>();
                    // For chain S,P1,P2,P3: cell S needs S,P1; P1 needs S,P1,P2; P3 needs P2,P3;
                    // P2 needs P1,P2,P3. A one-point chain is caught by the P1 case, so the
                    // last-point case always has a point before it.
                    if (Frame.GUID == cell.Frame.GUID && Cell.Label == cell.Label)
                    {
                        dependentCells.Add(Cell);
                        dependentCells.Add(mTrack.First().Cell);
                    }
                    else if (cell.Frame.GUID == mTrack.First().Frame.GUID && cell.Label == mTrack.First().Cell.Label)
                    {
                        dependentCells.Add(Cell);
                        dependentCells.Add(mTrack[0].Cell);
                        if (mTrack.Count() > 1)
                        {
                            dependentCells.Add(mTrack[1].Cell);
                        }
                    }
                    else if (cell.Frame.GUID == mTrack.Last().Frame.GUID && cell.Label == mTrack.Last().Cell.Label)
                    {
                        dependentCells.Add(mTrack[mTrack.Count() - 2].Cell);
                        dependentCells.Add(mTrack.Last().Cell);
                    }
                    else
                    {
                        var index = mTrack.IndexOf(mTrack.Single(t => t.Frame.GUID == cell.Frame.GUID && t.Cell.Label == cell.Label));
                        dependentCells.Add(mTrack[index - 1].Cell);
                        dependentCells.Add(mTrack[index].Cell);
                        dependentCells.Add(mTrack[index + 1].Cell);
                    }
                    if (dependentCells.Where(p => track.Track.SingleOrDefault(t => t.Frame.GUID == p.Frame.GUID && t.Cell.Label == p.Label) != null).Count() == dependentCells.Count())
                    {
                        return TrackDependence.TrackToExist;
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Tracking - Failed to check for dependence in AddToTrack. " + e.Message);
                throw;
            }
            return TrackDependence.Neutral;
        }

        public override void WriteToXml(System.Xml.XmlTextWriter writer)
        {
            // The source cell's frame GUID, label and pixel position are written first. Each point
            // then follows as a TrackPoint child with the same fields, in mTrack's sorted order.
            writer.WriteStartElement("AddToTrack");
            writer.WriteAttributeString("DateTime", DateTime.ToString());
            writer.WriteAttributeString("BaseFrame", Frame.GUID.ToString());
            writer.WriteAttributeString("BaseCell", Cell.Label.ToString());
            writer.WriteAttributeString("BaseCellPosX", Cell.PositionPxl().X.ToString());
            writer.WriteAttributeString("BaseCellPosY", Cell.PositionPxl().Y.ToString());

            foreach (TrackPoint trackPoint in mTrack)
            {
                writer.WriteStartElement("TrackPoint");
                var frame = trackPoint.Frame;
                var cell = trackPoint.Cell;
                writer.WriteAttributeString("Frame", frame.GUID.ToString());
                writer.WriteAttributeString("Cell", cell.Label.ToString());
                writer.WriteAttributeString("CellPosX", cell.PositionPxl().X.ToString());
                writer.WriteAttributeString("CellPosY", cell.PositionPxl().Y.ToString());
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }
    }
}
