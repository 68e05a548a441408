namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    using RENRIVAN.HstudioNG.Models.Legacy;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml;

    /// <summary>
    /// Defines a track division (mitosis) of a track-cell connection.
    /// </summary>
    public class Divide : TrackCorrection
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Divide" /> class.
        /// </summary>
        /// <param name="parentFrame">The frame of the parent cell.</param>
        /// <param name="childFrame">The frame of the children cells.</param>
        /// <param name="parentCell">The parent cell.</param>
        /// <param name="children">The children.</param>
        /// <param name="dateTime">The date/time.</param>
        public Divide(ModelFrame parentFrame, ModelFrame childFrame, ModelCell parentCell, List<ModelCell> children, DateTime dateTime)
          : base(parentFrame, parentCell, dateTime)
        {
            this.ChildFrame = childFrame;
            // The list is kept by reference. Update later clears and refills it, and the caller's
            // list reflects that.
            this.Children = children;
        }

        /// <summary>
        /// Gets or sets the child frame.
        /// </summary>
        /// <value>
        /// The child frame.
        /// </value>
        private ModelFrame ChildFrame { get; set; }

        /// <summary>
        /// Gets or sets the children.
        /// </summary>
        /// <value>
        /// The children.
        /// </value>
        private List<ModelCell> Children { get; set; }

        /// <summary>
        /// Clones this instance.
        /// </summary>
        /// <returns>The clone of this instance.</returns>
        public override object Clone()
        {
            return new Divide(this.Frame, this.ChildFrame, this.Cell, this.Children, this.DateTime);
        }

        /// <summary>
        /// Executes the pre tracking functionalities.
        /// </summary>
        /// <param name="trackingScores">The tracking tracking parameters.</param>
        public override void ExecutePreTracking(TrackingScores trackingScores)
        {
            // Children must hold at least two cells, because Children[0] and Children[1] are read
            // unconditionally below.
            this.TrackingScores = trackingScores;

            // (1) move the manually defined children ahead to start one frame later (to allow to define connected tracks on the parent frame)
            EnforceMigration(this.Frame, this.ChildFrame, this.Cell, new List<ModelCell>() { this.Children[0], this.Children[1] });

            // (2) avoid apoptosis and disappearance on the parent frame
            RemoveApoptosisScore(this.Frame, this.Cell);
            RemoveDisappearanceScore(this.Frame, this.Cell);

            // (3) Enforce mitosis on the manually defined children
            EnforceMitosis(this.Frame, this.ChildFrame, this.Cell, this.Children[0], this.Children[1]);

            // (4) avoid appearance on the child frame (certainly not a correct track correction solution)
            RemoveAppearanceScore(this.ChildFrame, this.Children[0]);
            RemoveAppearanceScore(this.ChildFrame, this.Children[1]);

            // (5) force additional children tracks to appear (if there are more than 2 children)
            if (this.Children.Count > 2)
            {
                // The first two children are tied to the parent by the mitosis score above. Each
                // further child is forced to appear instead. With 3 children, GetRange(2, 1) takes
                // only the third.
                this.Children.GetRange(2, this.Children.Count() - 2).ForEach(c =>
                {
                    // Each extra child is forced to start a track on the child frame rather than
                    // continue from the parent.
                    EnforceAppear(this.Frame, this.ChildFrame, c);
                });
            }
        }

        /// <summary>
        /// Executes the post tracking functionalities.
        /// </summary>
        /// <param name="modelCellTrackIds">The model cell track identifier dictionary.</param>
        /// <param name="cellTracks">All processed tracks.</param>
        /// <param name="trackingUpdated">if set to <c>true</c> [tracking updated].</param>
        /// <param name="trackedCells">List of tracked cells.</param>
        /// <returns>
        /// True if no fatal error happens, otherwise false.
        /// </returns>
        public override bool ExecutePostTracking(Dictionary<ModelCell, List<int>> modelCellTrackIds, Dictionary<int, CellTrack> cellTracks, bool trackingUpdated, List<TrackedCell> trackedCells)
        {
            // Find the correct parent cell
            var parentCell = modelCellTrackIds.Keys.SingleOrDefault(c => (c.Label == this.Cell.Label) && (c.Frame.GUID == this.Cell.Frame.GUID));

            // SingleOrDefault throws if two keys share the label and frame GUID.
            if (parentCell != null)
            {
                // Get the track id of the parent cell.
                int parentTrackId = modelCellTrackIds[parentCell].First();

                // Try to get the corresponding cell track.
                CellTrack parentTrack = null;
                if (cellTracks.TryGetValue(parentTrackId, out parentTrack))
                {
                    // Checks if the cell track has a division.
                    List<int> oldChildrenTrackIds = parentTrack.Divides ? parentTrack.ChildrenTrackIds : new List<int>();

                    // Find children track numbers
                    List<int> newChildrenTrackIds = this.GetNewChildTrackIds(modelCellTrackIds, this.Children);

                    // Compares the lists as sets of equal length, so order does not matter. For
                    // example, new [5, 7] against old [7, 5] counts as unchanged. A new list with
                    // a -1 entry never matches an existing division.
                    if (this.IsSameChildTracks(newChildrenTrackIds, oldChildrenTrackIds))
                    {
                        // If the two children track are the same (pair by pair), it means the track correction is not changing anything.
                        return true;
                    }

                    // Runs before the loop below rewrites newChildrenTrackIds, so it sees the ids
                    // as the tracker produced them. Entries of -1 and the parent's own id are
                    // ignored there.
                    this.HandleOtherParentsToNewChildren(modelCellTrackIds, cellTracks, parentTrack.TrackId, newChildrenTrackIds);

                    // Children does not macth exactly to Pre-existing tracks
                    for (int i = 0; i < newChildrenTrackIds.Count(); i++)
                    {
                        int childId = newChildrenTrackIds[i];
                        // The tracker continued the parent track into this child. Splitting at
                        // ChildFrame gives the child part its own id, and the parent keeps its
                        // original id.
                        if (childId == parentTrack.TrackId)
                        {
                            /*
                               Can one track_01 become track_01 & track_02:
                                 Before: A
                                 After:      -> A
                                             -> A't
                                             -> A''
                                 In that case the original track should keep its tracking Id. The next (see onwards) thing to try is to split parentTrack and 
                                 find another optimal match for the old parentTrack
                            */

                            // Split Track and this line solves the problem on Pb613 for mitotic event of one into 2 tracks)
                            // However other tracks that were part of the parentTrak may be involved then
                            var newChildTrack = TrackCorrection.SplitTrack(modelCellTrackIds, cellTracks, parentTrack, this.ChildFrame);
                            // The split-off id replaces the parent id, so SetDivision below never
                            // lists the parent as its own child.
                            newChildrenTrackIds[i] = newChildTrack.TrackId;
                        }
                        else if (childId == -1)  // If there is no existing track for a certain cell
                        {
                            // CreateTrack
                            var childCell = this.Children[i];
                            // -1 means the child cell had no track id, so a track is created for
                            // it alone.
                            var childTrack = TrackCorrection.CreateTrack(modelCellTrackIds, cellTracks, childCell);

                            newChildrenTrackIds[i] = childTrack.TrackId;
                        }
                        else if (oldChildrenTrackIds.Contains(childId))
                        {
                            // If a provided child track is already my child keep it
                            newChildrenTrackIds[i] = childId;
                        }
                        else
                        {
                            // If there exists a track starting with this child (either the parent track does not contian this kind of track or also already starts with the cell that we are trying to divide into
                            CellTrack existingChildTrack = cellTracks.ContainsKey(childId) ? cellTracks[childId] : null;
                            if (existingChildTrack != null)
                            {
                                // Split existing child track by child cell
                                // In case of manual correct, childrenTrack contains at the moment the children
                                var childTrackPoint = existingChildTrack.Track.SingleOrDefault(t => t.Frame.GUID == this.ChildFrame.GUID);
                                int index = existingChildTrack.Track.IndexOf(childTrackPoint);
                                // Index 0 means the track already begins with this child, so its
                                // id is used unchanged.
                                if (index != 0)
                                {
                                    // That track is not starting with at child point => new track
                                    var childSplitTrack = TrackCorrection.SplitTrack(modelCellTrackIds, cellTracks, existingChildTrack, this.ChildFrame);
                                    newChildrenTrackIds[i] = childSplitTrack.TrackId;
                                }
                            }
                            else
                            {
                                // Reached when the id is neither -1 nor a key of cellTracks.
                                throw new Exception("Cannot find new child track");
                            }
                        }
                    }

                    // Find out whether the parent track is existing further (split could have happend because of appear before or after the parent)
                    var parentTrackPoint = parentTrack.Track.SingleOrDefault(t => t.Frame.GUID == this.ChildFrame.GUID);
                    // After the children are settled, a parent that still has a point on
                    // ChildFrame is cut there. This makes it end on the parent frame before
                    // SetDivision.
                    if (parentTrackPoint != null)
                    {
                        //Track continues after division
                        TrackCorrection.SplitTrack(modelCellTrackIds, cellTracks, parentTrack, this.ChildFrame);
                    }

                    // Set division
                    parentTrack.SetDivision(newChildrenTrackIds);
                }
                else
                {
                    Console.WriteLine("Tracking - Divide: Can not find cell track (track id: " + parentTrackId + ") of mother cell (" + this.Cell.Label + "in frame " + this.Cell.Frame.Number + ")");
                    return false;
                }
            }
            else
            {
                // Not fatal: the parent may not be tracked yet, so true lets processing continue.
                // A missing parent track below returns false instead.
                Console.WriteLine("Tracking - Divide: Can not find track id  of mother cell (" + this.Cell.Label + "in frame " + this.Cell.Frame.Number + ")");
                return true; // we might be to early
            }

            return true;
        }

        /// <summary>
        /// Updates the specified frame data.
        /// </summary>
        /// <param name="frameData">The frame data.</param>
        /// <returns>A value indicating whether the update has succeed (<value>true</value>) or not (<value>false</value>). </returns>
        public override bool Update(SortedDictionary<ModelFrame, IntFrameData> frameData)
        {
            bool success = true;
            var cells = frameData[this.Frame].Segmentation.Cells;
            var childCells = frameData[this.ChildFrame].Segmentation.Cells;

            var correspondingModelCell = ModelCell.FindMatchingModelCell(this.Cell, cells);

            // When the parent has no match, the children are left as they are and true is
            // returned.
            if (correspondingModelCell != null)
            {
                List<ModelCell> correspondingModelCells = new List<ModelCell>();
                foreach (ModelCell cell in this.Children)
                {
                    var correspondingChildCell = ModelCell.FindMatchingModelCell(cell, childCells);
                    if (correspondingChildCell != null)
                    {
                        correspondingModelCells.Add(correspondingChildCell);
                    }
                    else
                    {
                        // All or nothing: if any child has no match, the stored children are left
                        // unchanged and false is returned.
                        success = false;
                        break;
                    }
                }

                if (success)
                {
                    // The list is refilled in place rather than reassigned, so every holder of
                    // this list instance sees the matched cells.
                    this.Children.Clear();
                    correspondingModelCells.ForEach(c => this.Children.Add(c));
                }
            }

            return success;
        }

        /// <summary>
        /// Defines whether the given frame and cell is dependent on the given track.
        /// </summary>
        /// <param name="cell">The cell to test.</param>
        /// <param name="track">The track to test.</param>
        /// <param name="cellTracks">Lists of all tracks.</param>
        /// <returns>
        /// A value indicating whether the given cell is dependent or adirectly dependent on this function and track.
        /// </returns>
        public override TrackDependence IsDependentOnTrack(ModelCell cell, CellTrack track, Dictionary<int, CellTrack> cellTracks)
        {
            try
            {
                // Check if the given cell is the mother (if yes, its daughter tracks have to exist)
                if ((this.Frame.GUID == cell.Frame.GUID) && (this.Cell.Label == cell.Label)
                  && track.Divides && track.Track.Last().Cell.Label == cell.Label && track.Track.Last().Frame.GUID == cell.Frame.GUID)
                {
                    // Check if for each cell in the cell tracks a cell with a similar global label and frame exits
                    // Find daughter tracks
                    List<CellTrack> daughterTracks = cellTracks
                        .Where(t => track.ChildrenTrackIds.Contains(t.Key))
                        .Select(t => t.Value)
                        .ToList();

                    // If none of the listed daughter ids exist in cellTracks, the check falls
                    // through to the child test below.
                    if (daughterTracks.Any()) // If the track is currently ending
                    {
                        // Check each child track if the first cell is also part of this divide function
                        foreach (CellTrack childTrack in daughterTracks)
                        {
                            var firstCell = childTrack.Track.First().Cell;
                            // One daughter that starts outside this correction's children makes
                            // the track independent of it. TrackToExist needs every daughter to
                            // match.
                            if (!this.Children.Where(c => (this.ChildFrame.GUID == firstCell.Frame.GUID) && (c.Label == firstCell.Label)).Any())
                            {
                                return TrackDependence.Neutral;
                            }
                        }

                        return TrackDependence.TrackToExist;
                    }
                }

                // Check if the given cell is part of the children (if yes, the parent track has to exist)
                var correspondingCellDaughter = this.Children.SingleOrDefault(c => c.Frame.GUID == cell.Frame.GUID && c.Label == cell.Label);
                // SingleOrDefault throws if two children share the frame and label.
                if (correspondingCellDaughter != null)
                {
                    // Check if track's first track point exists in this function's children
                    ModelCell firstCell = track.Track.First().Frame.GUID == correspondingCellDaughter.Frame.GUID &&
                                          track.Track.First().Cell.Label == correspondingCellDaughter.Label
                                              ? correspondingCellDaughter
                                              : null;
                    if (firstCell != null)
                    {
                        // Check if any of the mothers has its this track as the last one           
                        foreach (CellTrack mother in cellTracks.Where(t => t.Value.ChildrenTrackIds.Contains(track.TrackId)).Select(p => p.Value).ToList())
                        {
                            // The mother must end exactly at this correction's parent cell.
                            if (mother.Track.Last().Frame.GUID == this.Frame.GUID && mother.Track.Last().Cell.Label == this.Cell.Label)
                            {
                                List<CellTrack> daughterTracks = cellTracks
                                  .Where(t => mother.ChildrenTrackIds.Contains(t.Key))
                                  .Select(t => t.Value)
                                  .ToList();

                                if (daughterTracks.Any())
                                {
                                    // Check each child track if the first cell is also part of this divide function
                                    foreach (CellTrack childTrack in daughterTracks)
                                    {
                                        var firstCell2 = childTrack.Track.First().Cell;
                                        if (!this.Children.Where(c => (this.ChildFrame.GUID == firstCell2.Frame.GUID) && (c.Label == firstCell2.Label)).Any())
                                        {
                                            return TrackDependence.Neutral;
                                        }
                                    }

                                    return TrackDependence.TrackToExist;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Tracking - Failed to check for dependence in Divide. " + e.Message);
                // A bare throw rethrows the original exception with its stack after logging.
                throw;
            }

            return TrackDependence.Neutral;
        }

        /// <summary>
        ///  Writes the object to an XML writer.
        /// </summary>
        /// <param name="writer">The XML text writer.</param>
        public override void WriteToXml(XmlTextWriter writer)
        {
            writer.WriteStartElement("Divide");
            // Positions are written next to labels for each cell; the reader depends on these
            // attribute names.
            writer.WriteAttributeString("ParentCell", this.Cell.Label.ToString());
            writer.WriteAttributeString("ParentCellPosX", this.Cell.PositionPxl().X.ToString());
            writer.WriteAttributeString("ParentCellPosY", this.Cell.PositionPxl().Y.ToString());
            writer.WriteAttributeString("ParentFrame", this.Frame.GUID.ToString());
            writer.WriteAttributeString("ChildFrame", this.ChildFrame.GUID.ToString());
            // DateTime.ToString() uses the current culture, so the stored text must be read back
            // under the same culture.
            writer.WriteAttributeString("DateTime", this.DateTime.ToString());

            writer.WriteStartElement("Children");

            // Selected child cells
            foreach (ModelCell childCell in this.Children)
            {
                writer.WriteStartElement("Child");
                writer.WriteAttributeString("Label", childCell.Label.ToString());
                writer.WriteAttributeString("PosX", childCell.PositionPxl().X.ToString());
                writer.WriteAttributeString("PosY", childCell.PositionPxl().Y.ToString());

                writer.WriteEndElement();
            }

            // Closes Children first and then Divide; reversing the order would nest the elements
            // wrongly.
            writer.WriteEndElement();
            writer.WriteEndElement();
        }

        /// <summary>
        /// Gets the new child track ids.
        /// </summary>
        /// <param name="modelCellTrackIds">The model cell track ids.</param>
        /// <param name="children">The children.</param>
        /// <returns>The new child track ids.</returns>
        private List<int> GetNewChildTrackIds(Dictionary<ModelCell, List<int>> modelCellTrackIds, List<ModelCell> children)
        {
            // The result is index-aligned with this.Children, which the loop in
            // ExecutePostTracking relies on when it reads Children[i]. Untracked cells give -1.
            // For example, children a, b, c with only a and c tracked as 4 and 9 give [4, -1, 9].
            List<int> newChildrenTrackIds = new List<int>();

            // Find children track ids on the cell track ids
            foreach (var childCell in this.Children)
            {
                List<ModelCell> childCells = modelCellTrackIds.Keys.Where(d => (d.Frame.GUID == childCell.Frame.GUID) && (d.Label == childCell.Label)).ToList();

                int childTrackId = -1;
                if (childCells != null && childCells.Count > 0)
                {
                    // Only the first matching key and its first track id are used.
                    childTrackId = modelCellTrackIds[childCells.First()].First();
                }

                newChildrenTrackIds.Add(childTrackId);
            }

            return newChildrenTrackIds;
        }

        /// <summary>
        /// Determines whether the two children track lists are the same.
        /// </summary>
        /// <param name="children1">The first children.</param>
        /// <param name="children2">The second children.</param>
        /// <returns>A value indicating whether two given children lists are the same.</returns>
        private bool IsSameChildTracks(List<int> children1, List<int> children2)
        {
            bool areSameChildTracks = false;

            // If the two children track are the same (pair by pair), it means the track correction is not changing anything.
            if (children1.Count() == children2.Count())
            {
                // Any id in children1 that is missing from children2 makes the lists differ. The
                // equal counts were checked above.
                areSameChildTracks = !children1.Except(children2).Any();
            }

            return areSameChildTracks;
        }

        /// <summary>
        /// Handles the children of other cell track has the same parent as the new children.
        /// The function split or remove the children from other parent's children tracks, if it should belongs to this correction.
        /// </summary>
        /// <param name="modelCellTrackIds">The model cell track ids.</param>
        /// <param name="cellTracks">The cell tracks.</param>
        /// <param name="parentTrackId">The parent track id.</param>
        /// <param name="childTrackIds">The child track ids.</param>
        /// <exception cref="System.Exception">
        /// Other parent's child track not found.
        /// or
        /// Could not find track point of initial child frame in other child's track
        /// or
        /// Could not find track of only child
        /// </exception>
        public void HandleOtherParentsToNewChildren(Dictionary<ModelCell, List<int>> modelCellTrackIds, Dictionary<int, CellTrack> cellTracks, int parentTrackId, List<int> childTrackIds)
        {
            // Find params
            List<int> childTrackIdsWithoutMissingOrParent = childTrackIds.Where(i => (i != -1) && (i != parentTrackId)).ToList();

            // Check children of tracks for the present parent.
            Dictionary<int, CellTrack> otherParents = new Dictionary<int, CellTrack>();
            // Gathers every other track (not this parent) that lists one of the new children as a
            // child. Each track is kept once, keyed by TrackId.
            foreach (int childTrackId in childTrackIdsWithoutMissingOrParent)
            {
                foreach (CellTrack t in cellTracks.Where(c => (c.Key != parentTrackId) && (c.Value.ChildrenTrackIds.Contains(childTrackId))).Select(c => c.Value).ToList())
                {
                    if (!otherParents.ContainsKey(t.TrackId))
                    {
                        otherParents.Add(t.TrackId, t);
                    }
                }
            }

            foreach (CellTrack otherParentTrack in otherParents.Select(p => p.Value))
            {
                // This speration is cool, because you do not just disconnect the childs tracks (which means ChildrenRemoveTrackIDs) but actually calculate new children tracks
                // in the case of removing a children track that was split by an appear
                List<int> newOtherParentTrackChildrenIds = new List<int>();
                foreach (int oldOtherParentTrackChildId in otherParentTrack.ChildrenTrackIds)
                {
                    if (!childTrackIdsWithoutMissingOrParent.Contains(oldOtherParentTrackChildId))
                    {
                        // If one of the children of other parents is not a child for present parent
                        newOtherParentTrackChildrenIds.Add(oldOtherParentTrackChildId);
                    }
                    else
                    {
                        // If a child of other parent is also a child of present parent
                        CellTrack otherChildTrack = cellTracks.ContainsKey(oldOtherParentTrackChildId) ? cellTracks[oldOtherParentTrackChildId] : null;
                        if (otherChildTrack != null)
                        {
                            // If the other child track is NOT in the same frame as the present child track (e.g. due to a track correction on a different frame)
                            if (otherChildTrack.InitialFrame != this.ChildFrame)
                            {
                                // Single throws if the child track has no point, or more than one
                                // point, on ChildFrame.
                                var otherChildTrackPoint = otherChildTrack.Track.Single(p => p.Frame.GUID == this.ChildFrame.GUID);
                                if (otherChildTrackPoint != null)
                                {
                                    newOtherParentTrackChildrenIds.Add(otherChildTrack.TrackId);
                                }
                                else
                                {
                                    throw new Exception("Could not find track point of initial child frame in other child's track");
                                }
                            }
                        }
                        else
                        {
                            throw new Exception("Other parent's child track not found.");
                        }
                    }
                }

                // Two or more remaining children keep the other parent's division with the reduced
                // list.
                if (newOtherParentTrackChildrenIds.Count() >= 2)
                {
                    // Case 1: At least 2 children, adjust the list
                    otherParentTrack.ChildrenTrackIds = newOtherParentTrackChildrenIds; // Other parent has still multiple children (or zero)
                }
                else if (newOtherParentTrackChildrenIds.Count() == 1)
                {
                    // Other parent is extended past its children, so revert this extension
                    CellTrack trackToAppend;
                    if (!cellTracks.TryGetValue(newOtherParentTrackChildrenIds[0], out trackToAppend))
                    {
                        throw new Exception("Could not find track of only child");
                    }

                    TrackCorrection.AppendTrack(modelCellTrackIds, cellTracks, otherParentTrack, trackToAppend, true);
                }
                else
                {
                    // No child, cut and finish
                    otherParentTrack.SetNoDivision();
                }
            }
        }
    }
} // namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
