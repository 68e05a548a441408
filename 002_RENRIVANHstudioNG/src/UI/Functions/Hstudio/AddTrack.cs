/*
 * Turns a user-given cell path into one track. It biases the tracking scores before tracking and
 * rewrites the track tables afterwards. ExecutePreTracking makes the ordered points into an
 * appearance at the start, a migration between each consecutive pair and a disappearance at the
 * end, except where the path touches the first or last frame. ExecutePostTracking leaves the
 * tables alone if the path already lies inside an active track. Otherwise it detaches each point
 * from the tracks that hold it, splitting them where needed, and files the points under a new
 * track id.
 */
using RENRIVAN.HstudioNG.Models.Legacy;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio {
    public class AddTrack : TrackCorrection {

        /// <summary>
        /// Path points ordered by their frame's CreateDateTime; the first, last and neighbour
        /// lookups below rely on this order.
        /// </summary>
        private List<TrackPoint> mTrack;

        /// <summary>
        /// The base frame and cell are taken from the first element of the list as passed, before
        /// ordering; an empty list makes First throw.
        /// </summary>
        public AddTrack(List<TrackPoint> track, DateTime dateTime) : base(track.First().Frame, track.First().Cell, dateTime) {
            mTrack = track.OrderBy(t => t.Frame.CreateDateTime).ToList();
        }

        /// <summary>
        /// The list is new, but its TrackPoint objects are shared, so Update on either instance
        /// changes the points of both.
        /// </summary>
        public override object Clone() {
            return new AddTrack(new List<TrackPoint>(mTrack), DateTime);
        }

        public override void ExecutePreTracking(TrackingScores trackingScores) {

            TrackingScores = trackingScores;

            ModelFrame lastAppearanceFrame = null;
            ModelCell lastAppearanceCell = null;

            var theFirst = mTrack.OrderBy(t => t.Frame.CreateDateTime).First();
            var theLast = mTrack.OrderBy(t => t.Frame.CreateDateTime).Last();

            // adjust the first frame -> ResetAppear score of the preceeding frame is set to the respective appearance score of the first frame
            if(theFirst.Frame.GUID != TrackingScores.FramesData.Keys.OrderBy(f => f.CreateDateTime).First().GUID) {

                // the frame that has preceeded the frame in which we add the cell
                var firstFrameIndex = TrackingScores.FramesData.Keys.OrderBy(f => f.CreateDateTime).ToList().IndexOf(theFirst.Frame);
                // theFirst.Frame has to be a key of FramesData for the index to exist; the check
                // above means a found index is at least 1, so this is the frame just before the
                // path starts.
                var adjustFrame = TrackingScores.FramesData.Keys.OrderBy(f => f.CreateDateTime).ToList()[firstFrameIndex - 1];

                // set the appear scores on the first frame
                EnforceAppear(adjustFrame, theFirst.Frame, theFirst.Cell);
            }

            // Each pair of consecutive points is bound: migration is enforced from the previous
            // cell to the current one, and the scores that would let the current cell appear or
            // the previous cell vanish are removed. Example: points in frames 3, 4 and 5 of ten
            // frames give appear from frame 2 into 3, migrations 3 to 4 and 4 to 5, and disappear
            // at 5.
            foreach (var t in mTrack.OrderBy(t => t.Frame.CreateDateTime)) {

                var frame = t.Frame;
                var cell = t.Cell;

                if (lastAppearanceFrame != null && lastAppearanceCell != null) {
                    EnforceMigration(lastAppearanceFrame, frame, lastAppearanceCell, new List<ModelCell> { cell });
                    RemoveAppearanceScore(frame, cell);
                    RemoveDisappearanceScore(lastAppearanceFrame, lastAppearanceCell);
                }

                lastAppearanceFrame = frame;
                lastAppearanceCell = cell;
            }

            // No disappearance is enforced when the path ends in the last frame, as there is no
            // following frame.
            if(theLast.Frame.GUID != TrackingScores.FramesData.Keys.OrderBy(f => f.CreateDateTime).Last().GUID) {
                EnforceDisappear(theLast.Frame, theLast.Cell);
            }


        }

        /// <summary>
        /// Returns true if the track is correct and was added. False if track is incorrect -> data update required.
        /// </summary>
        /// <param name="modelCellTrackIds"></param>
        /// <param name="cellTracks"></param>
        /// <param name="trackingUpdated"></param>
        /// <returns></returns>
        public override bool ExecutePostTracking(
            Dictionary<ModelCell, List<int>> modelCellTrackIds,
            Dictionary<int, CellTrack> cellTracks,
            bool trackingUpdated,
            List<TrackedCell> trackedCells) {

            // skip track changes if the track already exists
            if (TrackIsSubsetOf(modelCellTrackIds, cellTracks, mTrack)) {
                // The path already matches a contiguous run of an active track, so no table is
                // changed.
                return true;
            }

            // The new track takes the id after the largest existing key, or 0 when there are no
            // tracks; it is added to cellTracks only at the end.
            var newTrack = new CellTrack(cellTracks.Any() ? cellTracks.Keys.Max() + 1 : 0, new List<TrackPoint>(), true);

            var idOffset = 1;

            foreach (var point in mTrack) {

                // The key is matched by label and frame GUID rather than by reference; a point
                // with no key is simply appended to the new track.
                var rangeCell = modelCellTrackIds.Keys.SingleOrDefault(c => c.Label == point.Cell.Label && c.Frame.GUID == point.Frame.GUID);

                if (rangeCell != null) {

                    // The id list is copied because RemoveModelCellTrackIdRange edits the lists in
                    // modelCellTrackIds while this loop runs.
                    foreach (var trackId in new List<int>(modelCellTrackIds[rangeCell])) {

                        CellTrack existingCellTrack = null;

                        if (cellTracks.TryGetValue(trackId, out existingCellTrack)) {

                            var index = existingCellTrack.Track
                                .FindIndex(t => t.Cell.Label == point.Cell.Label && t.Frame.GUID == point.Frame.GUID);

                            // remove this point from the track ids of the existing track
                            RemoveModelCellTrackIdRange(modelCellTrackIds, existingCellTrack, index, 1);

                            // The point opens the existing track: the track is unlinked from any
                            // mother listing it as a child, then loses its first point, or is
                            // deleted if that was its only point.
                            if (index == 0) {
                                if (cellTracks.Where(t => t.Value.ChildrenTrackIds.Contains(existingCellTrack.TrackId)).Count() > 0) {
                                    RemoveDaughterFromMothers(modelCellTrackIds, cellTracks, existingCellTrack.TrackId);
                                }
                                if (existingCellTrack.Track.Count > 1) {
                                    existingCellTrack.Track.RemoveAt(0);
                                } else {
                                    cellTracks.Remove(existingCellTrack.TrackId);
                                }
                            } else if (existingCellTrack.Track.Last().Frame.GUID == point.Frame.GUID) {

                                // The point ends the existing track: it is cut off, and the
                                // shortened track is marked as disappearing with no division.
                                existingCellTrack.Track.RemoveAt(index);
                                existingCellTrack.SetNoDivision();
                                existingCellTrack.Disappears = true;

                            } else {

                                // A point in the middle splits the track, and the copy keeps the
                                // part after the point under a fresh id. The id lies above both
                                // the largest key and the new track's still unregistered id, and
                                // idOffset keeps successive splits apart. Example: largest key 7
                                // and new id 8 give 9 for the first split, then Max(10, 8) + 2 =
                                // 12 for the second.
                                var newExistingCellTrack = new CellTrack(existingCellTrack) {
                                    TrackId = Math.Max(!cellTracks.Any() ? 0 : cellTracks.Keys.Max() + 1, newTrack.TrackId) + idOffset
                                };
                                idOffset++;

                                // The count comes from the copy's Track before the copy is
                                // trimmed. Example: six points with the point at index 2 remove
                                // the ids of points 2 to 5, and the existing track keeps points 0
                                // and 1.
                                RemoveModelCellTrackIdRange(
                                    modelCellTrackIds,
                                    existingCellTrack,
                                    index, // remove from existing track starting at this very cell
                                    newExistingCellTrack.Track.Count() - index); // remove as many cells as entries are in the daughter track vector

                                existingCellTrack.Track.RemoveRange(
                                    index,
                                    newExistingCellTrack.Track.Count() - index);

                                existingCellTrack.SetNoDivision();
                                existingCellTrack.Disappears = true;

                                // The end-cut flag moves to the copy, which now holds the original
                                // end points; the shortened track is no longer end-cut.
                                newExistingCellTrack.Adjustment = new CellTrackAdjustment { IsEndCut = existingCellTrack.Adjustment.IsEndCut };
                                existingCellTrack.Adjustment.IsEndCut = false;


                                // The copy drops everything up to and including the point, so in
                                // the six-point example it keeps points 3 to 5, whose ids are then
                                // registered under the copy's id.
                                newExistingCellTrack.Track.RemoveRange(0, index + 1);
                                AddModelCellTrackIdRange(modelCellTrackIds, newExistingCellTrack.Track, newExistingCellTrack.TrackId);

                                cellTracks.Add(newExistingCellTrack.TrackId, newExistingCellTrack);
                            }
                        } else {
                            Console.WriteLine($"Tracking - Add to track. Existing track of cell does no longer exist in the cell tracks list. Track (Id= {trackId})");
                            // A track id listed for a cell but absent from cellTracks ends the
                            // method with false.
                            return false;
                        }
                    }
                }
                // Every point, whether or not it was taken from another track, is mapped to the
                // new id and appended in frame order.
                AddModelCellTrackId(modelCellTrackIds, point, newTrack.TrackId);

                newTrack.Track.Add(point);
            }

            cellTracks.Add(newTrack.TrackId, newTrack);

            return true;
        }

        /// <summary>
        /// Returns true if this.mTrack is a subset of an existing track
        /// </summary>
        /// <param name="modelCellTrackIds"></param>
        /// <param name="cellTracks"></param>
        /// <param name="path"></param>
        /// <returns></returns>
        private bool TrackIsSubsetOf(Dictionary<ModelCell, List<int>> modelCellTrackIds, Dictionary<int, CellTrack> cellTracks, List<TrackPoint> path) {

            // An empty path never counts as a subset.
            if (path.Count() > 0) {
                TrackPoint firstTrackPoint = path.First();
                // The key is matched on the cell's own frame GUID, while the track point below is
                // matched on the point's frame GUID.
                ModelCell modelCell = modelCellTrackIds.Keys.SingleOrDefault(c => c.Label == firstTrackPoint.Cell.Label && c.Frame.GUID == firstTrackPoint.Cell.Frame.GUID);

                if (modelCell != null) {

                    foreach (var trackId in modelCellTrackIds[modelCell]) {
                        CellTrack cellTrack = null;

                        if (cellTracks.TryGetValue(trackId, out cellTrack)) {

                            TrackPoint matchingPointInTrack = cellTrack.Track.SingleOrDefault(t => t.Cell.Label == firstTrackPoint.Cell.Label && t.Frame.GUID == firstTrackPoint.Frame.GUID);

                            // Inactive tracks are skipped even when they contain the point.
                            if (cellTrack.IsActive && matchingPointInTrack != null) {

                                var objectIndex = cellTrack.Track.IndexOf(matchingPointInTrack);

                                // Example: track [a, b, c, d] and path [b, c] give objectIndex 1;
                                // 4 >= 3, so GetRange(1, 2) yields b and c, which match pairwise
                                // by frame GUID and label.
                                if (cellTrack.Track.Count() >= objectIndex + path.Count()) {
                                    var count = 0;
                                    var matches = true;

                                    foreach (var trackPoint in cellTrack.Track.GetRange(objectIndex, path.Count())) {

                                        var pathPoint = path[count++];

                                        if (pathPoint.Frame.GUID != trackPoint.Frame.GUID || pathPoint.Cell.Label != trackPoint.Cell.Label) {
                                            matches = false;
                                            break;
                                        }
                                    }

                                    if (matches) {
                                        return true;
                                    }
                                }

                            }
                        }
                    }
                }
            }

            return false;
        }

        public override bool Update(SortedDictionary<ModelFrame, IntFrameData> frameData) {

            // Every point is rebound where possible; false means at least one point found no
            // matching cell and kept its old one.
            bool result = true;

            foreach (var t in mTrack) {

                var frame = t.Frame;
                var cell = t.Cell;

                // Each path frame must be a key of frameData, or the indexer throws.
                var modelCells = frameData[frame].Segmentation.Cells;

                var updatedCell = ModelCell.FindMatchingModelCell(cell, modelCells);

                if (updatedCell != null) {
                    t.Cell = updatedCell;
                } else {
                    result = false;
                }
            }

            return result;
        }

        public override TrackDependence IsDependentOnTrack(ModelCell cell, CellTrack track, Dictionary<int, CellTrack> cellTracks) {

            try {

                // Only cells on the path can depend on the track; any other cell gives Neutral.
                if (mTrack.Select(t => t.Cell).SingleOrDefault(c => c.Frame.GUID == cell.Frame.GUID && c.Label == cell.Label) != null) {

                    var dependentCells = new List<ModelCell>();

                    // These are the cells that must stay linked around the point. For the first
                    // point they are the base Cell and the first one or two path cells, for the
                    // last point the last two, and otherwise the point and its two neighbours.
                    if (cell.Frame.GUID == mTrack.First().Frame.GUID && cell.Label == mTrack.First().Cell.Label) {
                        dependentCells.Add(Cell);
                        dependentCells.Add(mTrack[0].Cell);
                        if (mTrack.Count() > 1) {
                            dependentCells.Add(mTrack[1].Cell);
                        }
                    } else if (cell.Frame.GUID == mTrack.Last().Frame.GUID && cell.Label == mTrack.Last().Cell.Label) {
                        // At least two points exist here, since a single point is handled as the
                        // first.
                        dependentCells.Add(mTrack[mTrack.Count() - 2].Cell);
                        dependentCells.Add(mTrack.Last().Cell);
                    } else {
                        var index = mTrack.IndexOf(mTrack.Single(t => t.Frame.GUID == cell.Frame.GUID && t.Cell.Label == cell.Label));
                        dependentCells.Add(mTrack[index - 1].Cell);
                        dependentCells.Add(mTrack[index].Cell);
                        dependentCells.Add(mTrack[index + 1].Cell);
                    }

                    // TrackToExist only when the given track contains every dependent cell,
                    // matched by frame GUID and label.
                    if (dependentCells.Where(p => track.Track.SingleOrDefault(t => t.Frame.GUID == p.Frame.GUID && t.Cell.Label == p.Label) != null).Count() == dependentCells.Count()) {
                        return TrackDependence.TrackToExist;
                    }
                }
            } catch (Exception e) {
                Console.WriteLine($"Tracking - Failed to check for dependence in AddToTrack. { e.Message }");
                // The error is logged and rethrown, for example when SingleOrDefault finds a cell
                // twice.
                throw;
            }

            return TrackDependence.Neutral;
        }

        public override void WriteToXml(XmlTextWriter writer) {
            // One AddTrack element carries the DateTime and a TrackPoint child per path point, in
            // frame order, with frame GUID, cell label and pixel position.
            writer.WriteStartElement(nameof(AddTrack));

            writer.WriteAttributeString("DateTime", DateTime.ToString());
            foreach(var trackPoint in mTrack) {
                writer.WriteStartElement("TrackPoint");
                var frame = trackPoint.Frame;
                var cell = trackPoint.Cell;
        
                writer.WriteAttributeString("Frame", frame.GUID.ToString());
                writer.WriteAttributeString("Cell", cell.Label.ToString());
                writer.WriteAttributeString("CellPosX", ModelCellTools.PositionPxl(cell).X.ToString());
                writer.WriteAttributeString("CellPosY", ModelCellTools.PositionPxl(cell).Y.ToString());
                writer.WriteEndElement();
            }

            writer.WriteEndElement();
        }
    }
}
