using RENRIVAN.HstudioNG.Models.Legacy;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// A track correction that swaps the ends of two tracks.
    /// </summary>
    public class Flip : TrackCorrection
    {
        /// <summary>
        /// Frame of resulting end of track.
        /// </summary>
        public ModelFrame TargetFrame { get; set; }

        /// <summary>
        /// Source cell of the second track
        /// </summary>
        public ModelCell SourceCell2 { get; set; }

        /// <summary>
        /// First new target cell.  This will be in the same frome as the last source frame of the first cell when tracking has finished.
        /// </summary>
        public ModelCell TargetCell1 { get; set; }

        /// <summary>
        /// Second new target cell.  This will be in the same frome as the last source frame of the second cell when tracking has finished.
        /// </summary>
        public ModelCell TargetCell2 { get; set; }

        /// <summary>
        /// Corrects tracking by pre-empting and post-empting the need to swap the end of two tracks.
        /// </summary>
        /// <param name="sourceFrame">Frame of existing tracks.</param>
        /// <param name="targetFrame">Frame of the ends of tracks once they are swapped.</param>
        /// <param name="sourceCell1">Last cell of existing track 1.</param>
        /// <param name="targetCell1">Last cell of track 1 after swap.</param>
        /// <param name="sourceCell2">Last cell of existing track 2.</param>
        /// <param name="targetCell2">Last cell of track 2 after swap.</param>
        /// <param name="dateTime">Date this track correction was created.</param>
        public Flip(ModelFrame sourceFrame, ModelFrame targetFrame, ModelCell sourceCell1, ModelCell targetCell1, ModelCell sourceCell2, ModelCell targetCell2, DateTime dateTime)
            : base(sourceFrame, sourceCell1, dateTime)
        {
            TargetFrame = targetFrame;
            SourceCell2 = sourceCell2;
            TargetCell1 = targetCell1;
            TargetCell2 = targetCell2;
        }

        /// <summary>
        /// Deep clones this track correction.
        /// </summary>
        /// <returns>Returns a deep clone of this track correction.</returns>
        public override object Clone()
        {
            // The clone refers to the same frame and cell objects as this correction.
            return new Flip(Frame, TargetFrame, Cell, TargetCell1, SourceCell2, TargetCell2, DateTime);
        }

        /// <summary>
        /// Removes existing track corrections that might conflict with this correction (meaning they are part of the ends of tracks we intend to flip).
        /// </summary>
        /// <param name="existingCorrections">Existing track corrections to possibly take out of the list of track corrections so that conflicts are averted.</param>
        /// <param name="modelCellTrackIds">Model cell track ID dictionary to update in response to changes in existing corrections.</param>
        /// <param name="cellTracks">Track dictionary to update in response to changes in existing corrections.</param>
        public override void Override(List<TrackCorrection> existingCorrections, Dictionary<ModelCell, List<int>> modelCellTrackIds, Dictionary<int, CellTrack> cellTracks)
        {
            List<TrackCorrection> terminationTrackCorrectionsToRemove = new List<TrackCorrection>();

            // Matches are collected first and removed afterwards. Removing from
            // existingCorrections while this Where enumerates it would throw
            // InvalidOperationException. AddTrack and NoDivide corrections on the same source
            // cells are kept.
            foreach (TrackCorrection trackCorrection in existingCorrections.Where(c => !(c is AddTrack) && !(c is NoDivide) && (c.Cell == Cell || c.Cell == SourceCell2)))
            {
                terminationTrackCorrectionsToRemove.Add(trackCorrection);
            }

            terminationTrackCorrectionsToRemove.ForEach(c =>
            {
                existingCorrections.Remove(c);
            });
        }

        /// <summary>
        /// Executes transformations on the tracking scores prior to tracking.
        /// </summary>
        /// <param name="trackingScores">Tracking scores used to pre-empt tracking results.</param>
        public override void ExecutePreTracking(TrackingScores trackingScores)
        {
            TrackingScores = trackingScores;

            if (Cell != null)
            {
                // The pairing is crossed: Cell is steered to TargetCell2 and SourceCell2 to
                // TargetCell1. Death, disappearance and mitosis scores are removed so the source
                // cell can only continue by migrating.
                EnforceMigration(Frame, TargetFrame, Cell, new List<ModelCell>() { TargetCell2 });
                RemoveApoptosisScore(Frame, Cell);
                RemoveDisappearanceScore(Frame, Cell);
                RemoveMitosisScore(Frame, Cell);
            }

            // The target's appearance score is removed even when its source cell is null, so the
            // target cannot start a new track.
            RemoveAppearanceScore(TargetFrame, TargetCell2);

            if (SourceCell2 != null)
            {
                EnforceMigration(Frame, TargetFrame, SourceCell2, new List<ModelCell>() { TargetCell1 });
                RemoveApoptosisScore(Frame, SourceCell2);
                RemoveDisappearanceScore(Frame, SourceCell2);
                RemoveMitosisScore(Frame, SourceCell2);
            }

            RemoveAppearanceScore(TargetFrame, TargetCell1);
        }

        /// <summary>
        /// Flips two tracks using existing model cell track IDs data.
        /// </summary>
        /// <param name="modelCellTrackIds">Map of model cell to track IDs.</param>
        /// <param name="cellTracks">A mapping of cell track ID to cellTracks.</param>
        /// <param name="trackingUpdated">Whether or not there were any preceeding track corrections that resulted in a tracking update.</param>
        /// <param name="trackedCells">Cells used in the tracking algorithm</param>
        public override bool ExecutePostTracking(Dictionary<ModelCell, List<int>> modelCellTrackIds, Dictionary<int, CellTrack> cellTracks, bool trackingUpdated, List<TrackedCell> trackedCells)
        {
            // SingleOrDefault throws if more than one key has this label and frame GUID. It yields
            // null when none does.
            ModelCell targetCellA1 = modelCellTrackIds.Keys.SingleOrDefault(c => c.Label == TargetCell1.Label && c.Frame.GUID == TargetCell1.Frame.GUID);

            ModelCell targetCellB1 = modelCellTrackIds.Keys.SingleOrDefault(c => c.Label == TargetCell2.Label && c.Frame.GUID == TargetCell2.Frame.GUID);

            if (targetCellA1 != null && targetCellB1 != null)
            {
                List<int> trackIdsA = modelCellTrackIds[targetCellA1];
                List<int> trackIdsB = modelCellTrackIds[targetCellB1];

                CellTrack trackA1 = null;

                // Only the first track ID of each target is used.
                if (trackIdsA.Any() && cellTracks.TryGetValue(trackIdsA.First(), out trackA1))
                {
                    CellTrack trackB1 = null;

                    if (cellTracks.TryGetValue(trackIdsB.First(), out trackB1))
                    {
                        //Get the current source and target cells.
                        int trackAIndex = trackA1.Track.FindIndex(t => t.Cell == TargetCell1 && t.Frame == TargetFrame);
                        int trackBIndex = trackB1.Track.FindIndex(t => t.Cell == TargetCell2 && t.Frame == TargetFrame);

                        if (trackAIndex != -1 && trackBIndex != -1)
                        {
                            ModelCell trackACell = trackA1.Track[trackAIndex].Cell;
                            ModelCell trackBCell = trackB1.Track[trackBIndex].Cell;
                            // Null when the target is the first point of its track or its
                            // predecessor has no cell.
                            ModelCell trackACellPrevSource = trackAIndex > 0 && trackA1.Track[trackAIndex - 1].Cell != null ? trackA1.Track[trackAIndex - 1].Cell : null;
                            ModelCell trackBCellPrevSource = trackBIndex > 0 && trackB1.Track[trackBIndex - 1].Cell != null ? trackB1.Track[trackBIndex - 1].Cell : null;

                            // A predecessor is required for each target whose source cell is set.
                            // If it is missing, the tracks no longer run from the sources into the
                            // targets, and tracking goes on without the flip.
                            if ((SourceCell2 != null && trackBCellPrevSource == null) || (Cell != null && trackACellPrevSource == null))
                            {
                                Console.WriteLine("Tracking - Flip: Tracks have fundamentally changed. No flip will be attempted.");
                                return true; //We couldn't find the corresponding cell
                            }

                            // Here A's target already follows SourceCell2 and B's target follows
                            // Cell (for each source cell that is set), so tracking already produced
                            // the flipped result. Only labels are compared here, not frames.
                            if ((SourceCell2 != null || Cell != null)
                                && (SourceCell2 == null || (trackACellPrevSource != null && trackACellPrevSource.Label == SourceCell2.Label))
                                && (Cell == null || (trackBCellPrevSource != null && trackBCellPrevSource.Label == Cell.Label)))
                            {
                                Console.WriteLine("Tracking - Flip: No post-flip because it is already correct");
                                return true;
                            }

                            if (trackACell != null && trackBCell != null)
                            {
                                List<TrackPoint> trackAlist = trackA1.Track.ConvertAll(track => new TrackPoint(track));

                                RemoveModelCellTrackIdRange(modelCellTrackIds, trackA1, trackAIndex, trackA1.Track.Count - trackAIndex); //Remove cell track id mappings for cells being swapped to track B.
                                RemoveModelCellTrackIdRange(modelCellTrackIds, trackB1, trackBIndex, trackB1.Track.Count - trackBIndex); //Remove cell track id mappings for cells being swapped to track A.

                                trackA1.Track.RemoveRange(trackAIndex, trackA1.Track.Count - trackAIndex); //Remove cells from track A
                                trackA1.Track.AddRange(trackB1.Track.GetRange(trackBIndex, trackB1.Track.Count - trackBIndex)); //Add cells from track B to A

                                trackB1.Track.RemoveRange(trackBIndex, trackB1.Track.Count - trackBIndex); //Remove cells from track B
                                trackB1.Track.AddRange(trackAlist.GetRange(trackAIndex, trackAlist.Count - trackAIndex)); //Add cells from track A to B

                                // The index still marks where the swapped tail starts. With the
                                // numbers above, A gives GetRange(3, 6 - 3), which is B's three
                                // old points, and B gives GetRange(1, 3 - 1), which is A's two old
                                // points.
                                AddModelCellTrackIdRange(modelCellTrackIds, trackA1.Track.GetRange(trackAIndex, trackA1.Track.Count - trackAIndex), trackA1.TrackId); //Track B cells being swapped to A
                                AddModelCellTrackIdRange(modelCellTrackIds, trackB1.Track.GetRange(trackBIndex, trackB1.Track.Count - trackBIndex), trackB1.TrackId); //Track A cells being swapped to B

                                //Important: swap Disappears and ChildrenTrackIds
                                bool tempDisappears = trackB1.Disappears;
                                // B's children are copied before B is given A's children, so A
                                // still receives B's original list.
                                List<int> tempTrackBChildren = new List<int>(trackB1.ChildrenTrackIds);

                                trackB1.Disappears = trackA1.Disappears;
                                trackB1.SetDivision(trackA1.ChildrenTrackIds);

                                trackA1.Disappears = tempDisappears;
                                trackA1.SetDivision(tempTrackBChildren);
                            }
                            else
                            {
                                Console.WriteLine("Tracking - Flip: Target cells are null");
                                // This counts as a failure, unlike the early exits above, which
                                // return true.
                                return false; // one of the two new cells no longer exists, although it should have.
                            }
                        }
                    }
                }
                else
                {
                    if (trackIdsA != null && trackIdsA.Any())
                    {
                        Console.WriteLine("Tracking - Flip: 1st target cells track (id: " + trackIdsA.First() + ") does not exist");
                    }

                    return false; //If track A doesn't exist, than track B shouldn't exist either.  Which is false.
                }
            }
            else 
            {
                if (TargetCell1 != null)
                {
                    Console.WriteLine("Tracking - Flip: 1st target cell (" + TargetCell1.Label + ") has no associated tracks during post-track");
                }
                else
                {
                    Console.WriteLine("Tracking - Flip: 1st target cell is null during post-track");
                }

                if (TargetCell2 != null)
                {
                    Console.WriteLine("Tracking - Flip: 2nd target cell (" + TargetCell2.Label + ") has no associated tracks during post-track");
                }
                else
                {
                    Console.WriteLine("Tracking - Flip: wnd target target cell is null during post-track");
                }
                //This cell was not included or recognized as a cell participating in tracking and has no associated tracks
                //Just execute the track correction and skip this tracking algorithm execution.
                return true;
            }

            return true;
        }

        /// <summary>
        /// Updates the model cell references in the frame data and references.
        /// </summary>
        /// <param name="frameData">Frame data from the tracking controller.</param>
        public override bool Update(SortedDictionary<ModelFrame, IntFrameData> frameData)
        {
            bool success = false;

            if (Frame != null)
            {
                List<RENRIVAN.HstudioNG.Models.Legacy.ModelCell> sourceFrameCells = frameData[Frame].Segmentation.Cells;
                RENRIVAN.HstudioNG.Models.Legacy.ModelCell sourceCell = Cell != null ? ModelCell.FindMatchingModelCell(Cell, sourceFrameCells) : null;
                RENRIVAN.HstudioNG.Models.Legacy.ModelCell sourceCell2 = SourceCell2 != null ? ModelCell.FindMatchingModelCell(SourceCell2, sourceFrameCells) : null;

                // The sources are replaced only when both match; otherwise the old references
                // stay. Success depends only on the targets.
                if (sourceCell != null && sourceCell2 != null)//All of our source cells are present
                {
                    Cell = sourceCell;
                    SourceCell2 = sourceCell2;
                }

                List<RENRIVAN.HstudioNG.Models.Legacy.ModelCell> targetFrameCells = frameData[TargetFrame].Segmentation.Cells;
                RENRIVAN.HstudioNG.Models.Legacy.ModelCell targetCell = ModelCell.FindMatchingModelCell(TargetCell1, targetFrameCells);
                RENRIVAN.HstudioNG.Models.Legacy.ModelCell targetCell2 = ModelCell.FindMatchingModelCell(TargetCell2, targetFrameCells);

                if (targetCell != null && targetCell2 != null)//We need both targets to update the correction
                {
                    TargetCell1 = targetCell;
                    TargetCell2 = targetCell2;

                    success = true;
                }
            }

            return success;
        }

        /// <summary>
        /// Determines whether the given track correction depends on a track for execution in tracking.
        /// </summary>
        /// <param name="cell">Cell to check for dependence on this correction</param>
        /// <param name="track">Track that <paramref name="cell"/> is part of.</param>
        /// <param name="cellTracks">A list of all important cell tracks when scanning for dependence on a track.</param>
        /// <returns>TrackToExist if this track correction depends on the existence of the track for cell. 
        /// Neutral if there is no dependence.</returns>
        public override TrackDependence IsDependentOnTrack(ModelCell cell, CellTrack track, Dictionary<int, CellTrack> cellTracks)
        {
            try
            {
                // The source side of the check. A track depends on this correction when it goes
                // from either source cell straight into either target in TargetFrame.
                if (Frame.GUID == cell.Frame.GUID)
                {
                    if ((Cell != null && Cell.Label == cell.Label) || (SourceCell2 != null && SourceCell2.Label == cell.Label))
                    {
                        // SingleOrDefault throws if the track holds the cell more than once in
                        // that frame.
                        TrackPoint trackPoint = track.Track.SingleOrDefault(t => t.Frame.GUID == cell.Frame.GUID && t.Cell.Label == cell.Label);

                        if (trackPoint != null)
                        {
                            // The last point has no successor, so index + 1 would be out of range.
                            if (trackPoint != track.Track.Last())  //should be true, but who knows...
                            {
                                int index = track.Track.IndexOf(trackPoint);
                                TrackPoint nextTrackPoint = track.Track[index + 1];

                                if (TargetFrame.GUID == nextTrackPoint.Frame.GUID && (TargetCell1.Label == nextTrackPoint.Cell.Label || TargetCell2.Label == nextTrackPoint.Cell.Label))
                                    return TrackDependence.TrackToExist;
                            }

                            return TrackDependence.Neutral;
                        }
                        else
                        {
                            // The exception is logged and rethrown by the catch below.
                            throw new ArgumentException("Tracking - Cell argument didn't exist in the track argumenmt");
                        }
                    }
                }

                // This mirrors the source side. A target cell depends on this correction when its
                // predecessor is one of the source cells in Frame.
                if (TargetFrame.GUID == cell.Frame.GUID)
                {
                    if (TargetCell1.Label == cell.Label || TargetCell2.Label == cell.Label)
                    {
                        TrackPoint trackPoint = track.Track.SingleOrDefault(t => t.Frame.GUID == cell.Frame.GUID && t.Cell.Label == cell.Label);

                        if (trackPoint != null)
                        {
                            // The first point has no predecessor, so index - 1 would be out of
                            // range.
                            if (trackPoint != track.Track.First()) //should be true, but who knows...
                            {
                                int index = track.Track.IndexOf(trackPoint);
                                TrackPoint previousTrackPoint = track.Track[index - 1];

                                if (Frame.GUID == previousTrackPoint.Frame.GUID && ((Cell != null && Cell.Label == previousTrackPoint.Cell.Label) || (SourceCell2 != null && SourceCell2.Label == previousTrackPoint.Cell.Label)))
                                    return TrackDependence.TrackToExist;
                            }
                        }
                        else
                        {
                            throw new ArgumentException("Tracking - Cell argument didn't exist in the track argumenmt");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Tracking - Failed to check for dependence in Flip. " + e.Message);
                throw;
            }

            return TrackDependence.Neutral;
        }

        /// <summary>
        /// Writes the tracking parameters in XML format.
        /// </summary>
        /// <param name="writer">XML writer.</param>
        public override void WriteToXml(XmlTextWriter writer)
        {
            writer.WriteStartElement("Flip");
            writer.WriteAttributeString("SourceFrame", Frame.GUID.ToString());

            // The source-cell attributes are omitted when a cell is null, so a reader must treat
            // them as optional. The target attributes are always written.
            if (Cell != null)
            {
                writer.WriteAttributeString("SourceCell1", Cell.Label.ToString());
                writer.WriteAttributeString("SourceCell1PosX", ModelCellTools.PositionPxl(Cell).X.ToString());
                writer.WriteAttributeString("SourceCell1PosY", ModelCellTools.PositionPxl(Cell).Y.ToString());
            }

            if (SourceCell2 != null)
            {
                writer.WriteAttributeString("SourceCell2", SourceCell2.Label.ToString());
                writer.WriteAttributeString("SourceCell2PosX", ModelCellTools.PositionPxl(SourceCell2).X.ToString());
                writer.WriteAttributeString("SourceCell2PosY", ModelCellTools.PositionPxl(SourceCell2).Y.ToString());
            }

            writer.WriteAttributeString("TargetFrame", TargetFrame.GUID.ToString());
            writer.WriteAttributeString("TargetCell1", TargetCell1.Label.ToString());
            writer.WriteAttributeString("TargetCell1PosX", ModelCellTools.PositionPxl(TargetCell1).X.ToString());
            writer.WriteAttributeString("TargetCell1PosY", ModelCellTools.PositionPxl(TargetCell1).Y.ToString());
            writer.WriteAttributeString("TargetCell2", TargetCell2.Label.ToString());
            writer.WriteAttributeString("TargetCell2PosX", ModelCellTools.PositionPxl(TargetCell2).X.ToString());
            writer.WriteAttributeString("TargetCell2PosY", ModelCellTools.PositionPxl(TargetCell2).Y.ToString());
            // DateTime.ToString() uses the current culture's format.
            writer.WriteAttributeString("DateTime", DateTime.ToString());
            writer.WriteEndElement();
        }
    }
}
