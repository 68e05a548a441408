/*
 * Stops one cell from dividing. Before tracking, the cell's mitosis score is removed. After
 * tracking, if the cell's track still ends in that frame with two or more daughters, the parent
 * track and the daughter that starts nearest to the cell are passed to AppendTrack, and the other
 * daughters are left in place. Update rebinds the cell to a re-segmented cell. IsDependentOnTrack
 * reports a dependence only for that cell.
 */
using RENRIVAN.HstudioNG.Models.Legacy;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio {
    public class NoDivide : TrackCorrection {

        public NoDivide(ModelFrame parentFrame, ModelCell parentCell, DateTime dateTime) : base(parentFrame, parentCell, dateTime) {

        }

        public override object Clone() {
            return new NoDivide(Frame, Cell, DateTime);
        }

        public override void ExecutePreTracking(TrackingScores trackingScores) {

            TrackingScores = trackingScores;
            
            RemoveMitosisScore(Frame, Cell);
        }

        public override bool ExecutePostTracking(
            Dictionary<ModelCell, List<int>> modelCellTrackIds,
            Dictionary<int, CellTrack> cellTracks,
            bool trackingUpdated,
            List<TrackedCell> trackedCells) {

            // The cell is looked up by label and frame GUID, so an equal cell object from another
            // segmentation still matches.
            var parentCell = modelCellTrackIds.Keys.SingleOrDefault(c => c.Label == Cell.Label && c.Frame.GUID == Cell.Frame.GUID);

            if (parentCell != null) {
                // Only the first track id listed for the cell is used.
                var parentTrackId = modelCellTrackIds[parentCell].First();

                CellTrack parentTrack = null;

                if (cellTracks.TryGetValue(parentTrackId, out parentTrack)) {

                    // Nothing is joined unless the parent track ends in this correction's frame;
                    // otherwise the method falls through to true.
                    if (parentTrack.Track.Last().Frame.GUID == Frame.GUID) {

                        // A track that does not divide counts as having no daughters, which
                        // returns true unchanged.
                        var daughterIds = parentTrack.Divides ? parentTrack.ChildrenTrackIds : new List<int>();

                        // Two or more tracks in the node
                        if (daughterIds.Count() >= 2) {
                            var daughterTracks = new List<CellTrack>();

                            // only take the cell that is closest to the previous position of the parent cell. The rest will be orphaned
                            CellTrack closestDaughterTrack = null;
                            // Daughter ids without an entry in cellTracks are skipped, and the
                            // strict comparison keeps the earlier daughter on a tie. Example:
                            // initial cells 5 px and 3 px from Cell select the second daughter.
                            foreach (var daughterTrackId in daughterIds) {

                                CellTrack daughterTrack = null;
                                cellTracks.TryGetValue(daughterTrackId, out daughterTrack);

                                if (daughterTrack != null) {
                                    daughterTracks.Add(daughterTrack);

                                    var daughterInitCell = daughterTrack.InitialCell;
                                    if (closestDaughterTrack == null) {
                                        closestDaughterTrack = daughterTrack;
                                    } else {
                                        var closestDaughterTrackInitialCell = closestDaughterTrack.InitialCell;
                                        if (ModelCellTools.PositionPxlRelativeTo(Cell, daughterInitCell).Length < ModelCellTools.PositionPxlRelativeTo(Cell, closestDaughterTrackInitialCell).Length) {
                                            closestDaughterTrack = daughterTrack;
                                        }
                                    }
                                }
                            }

                            if (closestDaughterTrack != null) {

                                AppendTrack(modelCellTrackIds, cellTracks, parentTrack, closestDaughterTrack, false);
                            }
                        } else {
                            return true;
                        }
                    }
                } else {
                    Console.WriteLine($"Tracking - NoDivide: parent cell track (id: {parentTrackId}) does not exist");
                    // A missing parent track gives false, while a cell with no track below is only
                    // logged and gives true.
                    return false;
                }
            } else {
                if (Cell != null) {
                    Console.WriteLine($"Tracking - NoDivde: Parent cell (label: {Cell.Label}) has no track");
                } else {
                    Console.WriteLine($"Tracking - NoDivde: Parent cell is null");
                }
                return true;
            }

            return true;
        }

        public override bool Update(SortedDictionary<ModelFrame, IntFrameData> frameData) {

            // True only when the cell still has a match in the frame's current segmentation;
            // otherwise Cell keeps its old value.
            var result = false;

            var modelCells = frameData[Frame].Segmentation.Cells;

            var updatedCell = ModelCell.FindMatchingModelCell(Cell, modelCells);

            if (updatedCell != null) {
                Cell = updatedCell;
                result = true;
            } // else -> the cell is not there anymore

            return result;
        }

        public override TrackDependence IsDependentOnTrack(ModelCell cell, CellTrack cellTrack, Dictionary<int, CellTrack> cellTracks) {
            // Dependence is reported for this correction's own cell whatever track is passed.
            if (Frame.GUID == cell.Frame.GUID && Cell.Label == cell.Label) {
                return TrackDependence.TrackToExist;
            }

            return TrackDependence.Neutral;
        }


        public override void WriteToXml(XmlTextWriter writer) {
            // One NoDivide element holds the frame GUID, cell label, pixel position and DateTime
            // as attributes.
            writer.WriteStartElement(nameof(NoDivide));
            writer.WriteAttributeString("Frame", Frame.GUID.ToString());
            writer.WriteAttributeString("Cell", Cell.Label.ToString());
            writer.WriteAttributeString("CellPosX", ModelCellTools.PositionPxl(Cell).X.ToString());
            writer.WriteAttributeString("CellPosY", ModelCellTools.PositionPxl(Cell).Y.ToString());
            writer.WriteAttributeString("DateTime", DateTime.ToString());
            writer.WriteEndElement();
        }
    }
}
