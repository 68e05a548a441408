/*
 * Implements a tracking correction that, after tracking, deletes the whole lineage containing one
 * cell. ExecutePostTracking finds that cell's track through GetCellTrack and climbs mother links
 * to the topmost ancestor. It then hands that ancestor's id to the base helpers that clear model
 * cell ids and tracks, and raises the track-list change. Nothing happens before tracking, and
 * dependence checks always report Neutral.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RENRIVAN.HstudioNG.Models.Legacy;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class RemoveFamily : TrackCorrection
    {
        public RemoveFamily(ModelFrame frame, ModelCell cell, DateTime dateTime) : base(frame, cell, dateTime)
        {
        }

        public override object Clone()
        {
            return new RemoveFamily(Frame, Cell, DateTime);
        }

        public override void ExecutePreTracking(TrackingScores trackingScores)
        {
        }

        /// <summary>
        /// Looks the cell up by key and uses only its first listed track id; returns null when the
        /// cell has no entry or that id has no track, because SingleOrDefault then yields a default
        /// pair whose Value is null.
        /// </summary>
        private CellTrack GetCellTrack(Dictionary<ModelCell, List<int>> modelCellTrackIds, Dictionary<int, CellTrack> cellTracks, ModelFrame frame, ModelCell cell)
        {
            List<int> cellTrackIds = null;
            CellTrack cellTrack = null;
            if (modelCellTrackIds.TryGetValue(cell, out cellTrackIds))
            {
                cellTrack = cellTracks.SingleOrDefault(t => t.Key == cellTrackIds.First()).Value;
            }
            return cellTrack;
        }

        /// <summary>
        /// Deletes the whole family of the cell's track: its first ancestor and every track that
        /// descends from it. A cell that is no longer tracked is skipped and counts as success.
        /// </summary>
        public override bool ExecutePostTracking(Dictionary<ModelCell, List<int>> modelCellTrackIds, Dictionary<int, CellTrack> cellTracks, bool trackingUpdated, List<TrackedCell> trackedCells)
        {
            var root = GetCellTrack(modelCellTrackIds, cellTracks, Frame, Cell);
            if (root == null)
            {
                Console.WriteLine("Tracking - RemoveFamily: source cell no longer tracked during post-track");
                // Returning true keeps a stale correction from failing the post-track pass.
                return true;
            }

            CellTrack mother;
            // Climbs mother links: if track 7 is a child of 3 and 3 is a child of 1, root goes 7
            // to 3 to 1 and stops once no track lists 1 as a child.
            while ((mother = cellTracks.Values.FirstOrDefault(t => t.ChildrenTrackIds.Contains(root.TrackId))) != null)
            {
                root = mother;
            }

            // The cells are read from the tracks, so their ids go before the tracks themselves.
            RemoveDescendantModelCellTrackIds(modelCellTrackIds, cellTracks, root.TrackId);
            RemoveDescendantTracks(cellTracks, root.TrackId);
            OnCellTracksListChanged(true);
            return true;
        }
        
        public override TrackDependence IsDependentOnTrack(ModelCell cell, CellTrack track, Dictionary<int, CellTrack> cellTracks)
        {
            // Removing a family neither needs nor forbids any track.
            return TrackDependence.Neutral;
        }

        public override void WriteToXml(System.Xml.XmlTextWriter writer)
        {
            writer.WriteStartElement("RemoveFamily");
            writer.WriteAttributeString("SourceFrame", Frame.GUID.ToString());
            writer.WriteAttributeString("SourceCell", Cell.Label.ToString());
            writer.WriteAttributeString("SourceCellPosX", ModelCellTools.PositionPxl(Cell).X.ToString());
            writer.WriteAttributeString("SourceCellPosY", ModelCellTools.PositionPxl(Cell).Y.ToString());
            writer.WriteAttributeString("DateTime", DateTime.ToString());
            writer.WriteEndElement();
        }
    }
}
