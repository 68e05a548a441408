/*
 * Lets the user extend an existing cell track by choosing one cell in each frame that follows the
 * track's last frame. The user steps through a previous/current pair of frames ordered by creation
 * time. Choices are kept in a frame-to-cell dictionary: AddCell records the selected cell for the
 * current frame and advances the pair, and RemoveCell drops it. The move methods rebuild fresh
 * cell wrappers for each frame and restore selections from the dictionary by model. After each
 * change the visualization methods recolor both frames' cells from the existing tracks, the
 * original track and the pending choices; AddTrackCommand passes a gap-free run of choices to the
 * analysis, logs it and closes the view.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Media;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.UIBase;
using RENRIVAN.UIBase.Metro;
using RENRIVAN.WPFElements;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// Derived flags such as HasCurrentFrame, CanAddCell and TrackIsComplete have no backing field,
    /// so the setters and methods that change their inputs raise those notifications by name.
    /// </summary>
    public class VMAddToTrackView : VMView, INotifyPropertyChanged
    {
        /// <summary>
        /// Supplies AddToTrack and the IncludeEdgeCells switch that hides edge cells and blocks
        /// clicks on them.
        /// </summary>
        private TrackingAnalysis mAnalysis;
        /// <summary>
        /// Existing tracks; a cell's outline color comes from the first of these that has a frame
        /// point for it.
        /// </summary>
        private ObservableCollection<VMTrackedCell> mTrackedCells = new ObservableCollection<VMTrackedCell>();
        private VMTrackFrame mPreviousFrame;
        /// <summary>
        /// Rebuilt as new wrappers on every frame move, so a reference comparison only matches
        /// wrappers from the current list.
        /// </summary>
        private List<VMCellTracking> mPreviousFrameCells;
        private VMTrackFrame mCurrentFrame;
        private List<VMCellTracking> mCurrentFrameCells;
        private VMCellTracking mPreviousCell;
        /// <summary>
        /// Sorted by CreateDateTime in the constructor; navigation and TrackIsComplete depend on
        /// this order.
        /// </summary>
        private List<VMTrackFrame> mTrackFrames;
        private VMCellTracking mSelectedCell;
        /// <summary>
        /// The pending new track: at most one chosen cell per frame, keyed by frame model.
        /// </summary>
        private Dictionary<ModelFrame, ModelCell> mTrackToAdd;

        public VMTrackFrame PreviousFrame
        {
            get { return mPreviousFrame; }
            set
            {
                if (SetProperty(ref mPreviousFrame, value, "PreviousFrame"))
                {
                    NotifyPropertyChanged("HasPreviousFrame");
                }
            }
        }

        public bool HasPreviousFrame
        {
            get { return PreviousFrame != null; }
        }

        public List<VMCellTracking> PreviousFrameCells
        {
            get { return mPreviousFrameCells; }
            set { SetProperty(ref mPreviousFrameCells, value, "PreviousFrameCells"); }
        }

        public VMTrackFrame CurrentFrame
        {
            get { return mCurrentFrame; }
            set
            {
                if (SetProperty(ref mCurrentFrame, value, "CurrentFrame"))
                {
                    NotifyPropertyChanged("HasCurrentFrame");
                    // The SelectedCell setter reads CurrentFrameAfterOriginalTrack, so the frame
                    // must be assigned before a selection for it is set.
                    NotifyPropertyChanged("CurrentFrameAfterOriginalTrack"); 
                }
            }
        }

        public List<VMCellTracking> CurrentFrameCells
        {
            get { return mCurrentFrameCells; }
            set { SetProperty(ref mCurrentFrameCells, value, "CurrentFrameCells"); }
        }

        public bool HasCurrentFrame
        {
            get { return CurrentFrame != null; }
        }

        public VMCellTracking PreviousSelectedCell
        {
            get { return mPreviousCell; }
            private set
            {
                // Assigning a previous cell redraws the previous frame at once, so
                // PreviousFrameCells must already be set, because the redraw iterates it.
                if (SetProperty(ref mPreviousCell, value))
                {
                    UpdatePreviousFrameVisualizations();
                }
            }
        }

        public List<VMTrackFrame> TrackFrames
        {
            get { return mTrackFrames; }
            set { SetProperty(ref mTrackFrames, value); }
        }

        public bool SelectedCellIsUntracked
        {
            // True exactly when PreviousSelectedCell is set.
            get { return PreviousSelectedCell != null; }
        }

        public bool CurrentFrameAfterOriginalTrack
        {
            get
            {
                // Compares against the last original frame point, so OriginalFramePoints must not
                // be empty; only strictly later frames qualify, which leaves the original's last
                // frame itself read-only.
                return CurrentFrame != null &&
                       CurrentFrame.Model.CreateDateTime > OriginalFramePoints.Last().Frame.Model.CreateDateTime;
            }
        }

        public VMCellTracking SelectedCell
        {
            get { return mSelectedCell; }
            private set
            {
                // Every assignment, including null, is ignored while the current frame is not
                // after the original track, so cells in or before that track can never be
                // selected.
                if (CurrentFrameAfterOriginalTrack)
                {
                    if (SetProperty(ref mSelectedCell, value, "SelectedCell"))
                    {
                        UpdateCurrentFrameVisualizations();
                        NotifyPropertyChanged("HasSelectedCell");
                        NotifyPropertyChanged("CanAddCell");
                        NotifyPropertyChanged("CanRemoveCell");
                    }

                    // Runs even when the value did not change, so the selection is marked again.
                    if (SelectedCell != null)
                    {
                        SelectedCell.IsSelected = true;
                    }
                }
            }
        }

        public List<VMTrackedCellInFrame> OriginalFramePoints { get; set; }

        public bool HasSelectedCell
        {
            get { return SelectedCell != null; }
        }

        public bool CanMoveForward
        {
            // With 10 frames, index 8 gives true and index 9 gives false; a null CurrentFrame
            // after the last step also gives false.
            get { return CurrentFrame != null && TrackFrames.IndexOf(CurrentFrame) < TrackFrames.Count() - 1; }
        }

        public bool CanMoveBackward
        {
            // IndexOf returns -1 for a null PreviousFrame, which happens after stepping back from
            // the first frame.
            get { return TrackFrames.IndexOf(PreviousFrame) >= 0; }
        }

        public bool CanRemoveCell
        {
            get
            {
                // True only when the current frame already has a chosen cell and it is the
                // selected one.
                return CurrentFrame != null && TrackToAdd.ContainsKey(CurrentFrame.Model) && SelectedCell != null && TrackToAdd[CurrentFrame.Model] == SelectedCell.Model;
            }
        }

        public bool CanAddCell
        {
            get
            {
                // A selection is required. Once the pending track has entries, a current frame is
                // also required, and that frame's existing choice must differ from the selection,
                // so a frame's cell can be replaced but not re-added. With no entries yet, a
                // selection alone is enough.
                var can = true;
                if (SelectedCell == null)
                {
                    can = false;
                }
                else if (mTrackToAdd.Count > 0)
                {
                    if (CurrentFrame == null || (CurrentFrame != null && TrackToAdd.ContainsKey(CurrentFrame.Model) && TrackToAdd[CurrentFrame.Model] == SelectedCell.Model))
                    {
                        can = false;
                    }
                }
                return can;
            }
        }

        public string WarningMessage { get; set; }

        public bool NewTrackHasCells { get { return mTrackToAdd.Count > 0; } }

        public RelayCommand CurrentFrameClickCommand
        {
            get { return new RelayCommand(p =>
            {
                // Expects an object[] of three: element 0 is the right-button flag, cast to bool,
                // and element 2 is the clicked cell; element 1 is not read, and any other shape is
                // ignored.
                if (p is object[] param && param.Length == 3)
                {
                    if (param[2] is VMCellTracking cellTracking)
                    {
                        CurrentCellClick(cellTracking, (bool)param[0]);
                    }
                }
            }); }
        }

        public RelayCommand AddTrackCommand
        {
            get
            {
                // Enabled only when TrackIsComplete holds and at least one cell is pending, which
                // also gives Log a non-empty track.
                return new RelayCommand(p =>
                {
                    // The new cells are attached after the original track's last frame and cell.
                    mAnalysis.AddToTrack(OriginalFramePoints.Last().Frame.Model, OriginalFramePoints.Last().Cell.Model, TrackToAdd);
                    Log();
                    CloseView(false);
                }, _ => { return TrackIsComplete && TrackToAdd.Count() > 0; }); 
            }
        }

        public RelayCommand RemoveCellCommand
        {
            get
            {
                return new RelayCommand(p =>
                {
                    RemoveCell();
                },
                p =>
                {
                    return CanRemoveCell;
                }, "Remove cell", Icons.Icon(MahApps.Metro.IconPacks.PackIconMaterialKind.CloseCircleOutline, Brushes.Red), "Remove this cell from the new track");
            }
        }

        public RelayCommand AddCellCommand
        {
            get
            {
                return new RelayCommand(p =>
                {
                    // AddCell then advances a frame, so the next pick is made in the following
                    // frame.
                    AddCell(SelectedCell);
                },
                p =>
                {
                    return CanAddCell;
                }, "Add cell", Icons.Icon(MahApps.Metro.IconPacks.PackIconMaterialKind.PlusCircleOutline, Brushes.Green), "Add this cell to the new track");
            }
        }

        public RelayCommand FrameForwardCommand
        {
            get
            {
                return new RelayCommand(p => { MoveFramesForward(); });
            }
        }

        public RelayCommand FrameBackwardCommand
        {
            get
            {
                return new RelayCommand(p => { MoveFramesBackward(); });
            }
        }

        /// <summary>
        /// previousFrame, currentFrame and selectedCell must be non-null, since their members are
        /// read directly. OriginalFramePoints and the dictionary must exist before CurrentFrame is
        /// assigned, because the redraws and CurrentFrameAfterOriginalTrack read them.
        /// PreviousFrameCells must be filled before PreviousSelectedCell, whose setter redraws the
        /// previous frame.
        /// </summary>
        public VMAddToTrackView(TrackingAnalysis analysis, VMTrackFrame previousFrame, VMTrackFrame currentFrame, VMCellTracking selectedCell, ObservableCollection<VMTrackedCell> trackedCells, ObservableCollection<VMTrackFrame> trackFrames)
        {
            // The track being extended is the one the selected cell belongs to.
            OriginalFramePoints = selectedCell.TrackedCell.SetFramePoints;
            mAnalysis = analysis;
            mTrackFrames = trackFrames.OrderBy(f => f.Model.CreateDateTime).ToList();
            mTrackedCells = trackedCells;
            mTrackToAdd = new Dictionary<ModelFrame, ModelCell>();
            CurrentFrame = currentFrame;
            CurrentFrameCells = CurrentFrame.Cells.Select(c => new VMCellTracking(c.Model, c.TrackingAnalysis)).ToList();
            PreviousFrame = previousFrame;
            PreviousFrameCells = new List<VMCellTracking>();
            PreviousFrameCells = PreviousFrame.Cells.Select(c => new VMCellTracking(c.Model, c.TrackingAnalysis)).ToList();
            PreviousSelectedCell = selectedCell;
            UpdatePreviousFrameVisualizations();
            UpdateCurrentFrameVisualizations();
            // On close, RequestClose hands the selection back to the original track's last cell.
            RequestCloseView += RequestClose;
        }

        public Dictionary<ModelFrame, ModelCell> TrackToAdd
        {
            get
            {
                return mTrackToAdd; }
            set { 
                SetProperty(ref mTrackToAdd, value, "TrackToAdd"); }
        }

        public void AddCell(VMCellTracking cell)
        {
            // Dictionary.Add throws on a duplicate key, so any existing choice for this frame is
            // removed first, and adding then replaces it.
            if (TrackToAdd.ContainsKey(CurrentFrame.Model))
            {
                TrackToAdd.Remove(CurrentFrame.Model);
            }
            mTrackToAdd.Add(CurrentFrame.Model, cell.Model);
            // For example, choosing a cell in frame 6 stores it and moves the pair to frames 6 and
            // 7.
            MoveFramesForward();
            NotifyPropertyChanged("NewTrackHasCells");
            NotifyPropertyChanged("TrackToAdd");
            NotifyPropertyChanged("TrackIsComplete");
        }

        public void RemoveCell()
        {
            // The view stays on this frame and keeps SelectedCell, so the cell is redrawn as
            // selected but not added.
            TrackToAdd.Remove(CurrentFrame.Model);
            UpdateCurrentFrameVisualizations();
            NotifyPropertyChanged("NewTrackHasCells");
            NotifyPropertyChanged("TrackToAdd");
            NotifyPropertyChanged("TrackIsComplete");
        }

        public bool TrackIsComplete
        {
            get {
                // An empty dictionary counts as complete; AddTrackCommand separately requires at
                // least one entry.
                var hasTrack = true;
                if (TrackToAdd.Count > 0)
                {
                    // Positions of the earliest and latest chosen frames in TrackFrames; ordering
                    // entries by CreateDateTime matches the sort of TrackFrames.
                    int before = TrackFrames.Select(f => f.Model).ToList().IndexOf(TrackToAdd.OrderBy(t => t.Key.CreateDateTime).First().Key);
                    int after = TrackFrames.Select(f => f.Model).ToList().IndexOf(TrackToAdd.OrderBy(t => t.Key.CreateDateTime).Last().Key);
                    // Every frame strictly between them needs a choice; for example, choices at
                    // indices 4, 5 and 7 leave 6 empty, giving false.
                    for (int i = before + 1; i < after; i++)
                    {
                        if (!TrackToAdd.ContainsKey(TrackFrames[i].Model))
                        {
                            hasTrack = false;
                        }
                    }
                    int originalTrackEndIndex = TrackFrames.Select(f => f.Model).ToList().IndexOf(OriginalFramePoints.Last().Frame.Model);
                    int firstFrameIndex = TrackFrames.Select(f => f.Model).ToList().IndexOf(TrackToAdd.OrderBy(t => t.Key.CreateDateTime).First().Key);
                    // The run must also start right after the original track: if it ends at index
                    // 3, a first choice at index 4 passes and one at index 5 fails.
                    if (originalTrackEndIndex + 1 != firstFrameIndex)
                    {
                        hasTrack = false;
                    }

                }
                return hasTrack; }
        }

        private void RequestClose()
        {
            // Clears the selection mark in this view and selects the original track's last cell
            // instead.
            if (HasSelectedCell)
            {
                SelectedCell.IsSelected = false;
            }
            OriginalFramePoints.Last().TrackedCell.IsSelected = true;
        }

        private void MoveFramesBackward()
        {
            // PreviousFrame must be non-null here, which CanMoveBackward reports; otherwise
            // reading Cells fails.
            CurrentFrame = PreviousFrame;
            CurrentFrameCells = CurrentFrame.Cells.Select(c => new VMCellTracking(c.Model, c.TrackingAnalysis)).ToList();
            if (TrackToAdd.ContainsKey(CurrentFrame.Model))
            {
                // Wrappers were rebuilt, so the pending choice is found again by model; the
                // SelectedCell setter still ignores it if this frame is not after the original
                // track.
                SelectedCell = CurrentFrameCells.SingleOrDefault(c => c.Model == mTrackToAdd[CurrentFrame.Model]);
            }
            else
            {
                SelectedCell = null;
            }

            var previousFrameIndex = TrackFrames.IndexOf(PreviousFrame);
            // At index 0 there is no earlier frame, so PreviousFrame becomes null and
            // CanMoveBackward turns false.
            if (previousFrameIndex > 0)
            {
                PreviousFrame = TrackFrames[previousFrameIndex - 1];
                PreviousFrameCells = PreviousFrame.Cells.Select(c => new VMCellTracking(c.Model, c.TrackingAnalysis)).ToList();
            }
            else
            {
                PreviousFrame = null;
            }

            if (PreviousFrame != null)
            {
                // The previous-frame selection is restored only when that frame has a pending
                // choice.
                if (mTrackToAdd.ContainsKey(PreviousFrame.Model))
                {
                    PreviousSelectedCell = PreviousFrameCells.SingleOrDefault(c => c.Model == mTrackToAdd[PreviousFrame.Model]);
                }
            }

            UpdateCurrentFrameVisualizations();
            UpdatePreviousFrameVisualizations();
            NotifyPropertyChanged("CanMoveBackward");
            NotifyPropertyChanged("CanMoveForward");
            NotifyPropertyChanged("CanAddCell");
            NotifyPropertyChanged("CanRemoveCell");
        }

        private void MoveFramesForward()
        {
            // CurrentFrame must be non-null here; it becomes the previous frame with new wrappers.
            PreviousFrame = CurrentFrame;
            PreviousFrameCells = PreviousFrame.Cells.Select(c => new VMCellTracking(c.Model, c.TrackingAnalysis)).ToList();
            if (TrackToAdd.ContainsKey(PreviousFrame.Model))
            {
                PreviousSelectedCell = PreviousFrameCells.SingleOrDefault(c => c.Model == mTrackToAdd[PreviousFrame.Model]);
            }
            else
            {
                PreviousSelectedCell = null;
            }

            var currentFrameIndex = TrackFrames.IndexOf(CurrentFrame);
            // On the last frame the current side becomes null rather than wrapping around, which
            // turns CanMoveForward false and blocks AddCell.
            if (currentFrameIndex < TrackFrames.Count() - 1)
            {
                CurrentFrame = TrackFrames[currentFrameIndex + 1];
                CurrentFrameCells = CurrentFrame.Cells.Select(c => new VMCellTracking(c.Model, c.TrackingAnalysis)).ToList();
            }
            else
            {
                CurrentFrame = null;
            }

            // With no current frame, SelectedCell is left as it was.
            if (CurrentFrame != null)
            {
                if (mTrackToAdd.ContainsKey(CurrentFrame.Model))
                {
                    SelectedCell = CurrentFrameCells.SingleOrDefault(c => c.Model == mTrackToAdd[CurrentFrame.Model]);
                }
                else
                {
                    SelectedCell = null;
                }
            }

            UpdateCurrentFrameVisualizations();
            UpdatePreviousFrameVisualizations();
            NotifyPropertyChanged("CanMoveBackward");
            NotifyPropertyChanged("CanMoveForward");
            NotifyPropertyChanged("CanAddCell");
            NotifyPropertyChanged("CanRemoveCell");
        }

        /// <summary>
        /// Recolors each previous-frame cell: base color, a thicker perimeter for the original
        /// track, transparency for excluded edge cells, green for the pending choice, and a tinted
        /// fill for the selected or chosen cell.
        /// </summary>
        private void UpdatePreviousFrameVisualizations()
        { 
            foreach (var cell in PreviousFrameCells)
            {
                // The outline takes the color of the existing track that contains the cell, or
                // dark gray if no track does.
                var matchingCell = FindTrackedCellFromSingleCell(cell);
                if (matchingCell != null)
                {
                    cell.Visualization.NormalBrush = matchingCell.ColorBrush;
                }
                else
                {
                    cell.Visualization.NormalBrush = Brushes.DarkGray;
                }
                // Original-track cells are matched by label and frame GUID and get perimeter 2
                // instead of 1.
                if (OriginalFramePoints.Where(p => p.Cell.Model.Label == cell.Model.Label && p.Cell.Model.Frame.GUID == cell.Model.Frame.GUID).Count() > 0)
                {
                    cell.Visualization.PerimeterThickness = 2;
                }
                else
                {
                    cell.Visualization.PerimeterThickness = 1;
                }
                // Excluded edge cells get all brushes transparent, so any later fill is a
                // transparent clone.
                if (!mAnalysis.IncludeEdgeCells && cell.Model.OnEdge)
                {
                    cell.Visualization.FillBrush = Brushes.Transparent;
                    cell.Visualization.NormalBrush = Brushes.Transparent;
                    cell.Visualization.HoverBrush = Brushes.Transparent;
                }
                else if (PreviousFrame != null && TrackToAdd.ContainsKey(PreviousFrame.Model) && TrackToAdd[PreviousFrame.Model] == cell.Model)
                {
                    // Green overrides the track color here for the pending choice.
                    cell.Visualization.NormalBrush = Brushes.LawnGreen;
                }

                if (cell == PreviousSelectedCell || 
                    (PreviousFrame != null && TrackToAdd.ContainsKey(PreviousFrame.Model) && TrackToAdd[PreviousFrame.Model] == cell.Model))
                {
                    // Predefined Brushes are frozen and a track color may be shared, so a clone is
                    // made before its opacity is changed.
                    cell.Visualization.FillBrush = cell.Visualization.NormalBrush.Clone();
                    cell.Visualization.FillBrush.Opacity = 0.7;
                    (cell.Tag as VMTrackCellInfo).Headline = null;
                }
                else
                {
                    cell.Visualization.FillBrush = Brushes.Transparent;
                }
                // Hover reuses the normal color, so hovering does not change the look.
                cell.Visualization.HoverBrush = cell.Visualization.NormalBrush;
            }
        }

        /// <summary>
        /// Base coloring matches the previous frame, except that green marks the pending choice
        /// only for cells that no existing track claims. Fill and hint text then follow the
        /// selection state.
        /// </summary>
        private void UpdateCurrentFrameVisualizations()
        {
            foreach (var cell in CurrentFrameCells)
            {
                var matchingCell = FindTrackedCellFromSingleCell(cell);
                if (matchingCell != null)
                {
                    // An existing track's color takes precedence over the green for the pending
                    // choice.
                    cell.Visualization.NormalBrush = matchingCell.ColorBrush;
                }
                else if (CurrentFrame != null && mTrackToAdd.ContainsKey(CurrentFrame.Model) && mTrackToAdd[CurrentFrame.Model] == cell.Model)
                {
                    // Green marks the pending choice in this frame.
                    cell.Visualization.NormalBrush = Brushes.LawnGreen;
                }
                else
                {
                    cell.Visualization.NormalBrush = Brushes.DarkGray;
                }
                if (OriginalFramePoints.Where(p => p.Cell.Model.Label == cell.Model.Label && p.Cell.Model.Frame.GUID == cell.Model.Frame.GUID).Count() > 0)
                {
                    cell.Visualization.PerimeterThickness = 2;
                }
                else
                {
                    cell.Visualization.PerimeterThickness = 1;
                }
                if (!mAnalysis.IncludeEdgeCells && cell.Model.OnEdge)
                {
                    cell.Visualization.FillBrush = Brushes.Transparent;
                    cell.Visualization.NormalBrush = Brushes.Transparent;
                    cell.Visualization.HoverBrush = Brushes.Transparent;
                }
                else if (cell == SelectedCell && CurrentFrame != null && TrackToAdd.ContainsKey(CurrentFrame.Model) 
                    && TrackToAdd[CurrentFrame.Model] == cell.Model && TrackToAdd.ContainsKey(CurrentFrame.Model) 
                    && SelectedCell != null && TrackToAdd[CurrentFrame.Model] == SelectedCell.Model)
                {
                    // The selected cell is the pending choice: a solid green fill and a hint on
                    // how to unselect. Each branch assumes the cell's Tag is a VMTrackCellInfo.
                    cell.Visualization.FillBrush = Brushes.LawnGreen;
                    (cell.Tag as VMTrackCellInfo).Headline = "Click your right mouse button to unselect this cell.";
                }
                else if (cell == SelectedCell && CurrentFrame != null && TrackToAdd.ContainsKey(CurrentFrame.Model) && 
                    TrackToAdd[CurrentFrame.Model] != cell.Model)
                {
                    // The selected cell differs from this frame's pending choice, so Add cell
                    // would replace that choice.
                    cell.Visualization.FillBrush = cell.Visualization.NormalBrush.Clone();
                    cell.Visualization.FillBrush.Opacity = 0.7;
                    (cell.Tag as VMTrackCellInfo).Headline = "Press Add cell to change to this cell or right-click to unselect it";
                }
                else if (cell == SelectedCell && CurrentFrame != null && !TrackToAdd.ContainsKey(CurrentFrame.Model))
                {                    
                    // The selected cell is in a frame without a pending choice.
                    cell.Visualization.FillBrush = cell.Visualization.NormalBrush.Clone();
                    cell.Visualization.FillBrush.Opacity = 0.7;
                    (cell.Tag as VMTrackCellInfo).Headline = "Press Add cell to add this cell to the new track or click the right mouse button to unselect it";
                }
                else if (!CurrentFrameAfterOriginalTrack)
                {
                    // In frames not after the original track, no cell can be selected.
                    cell.Visualization.FillBrush = Brushes.Transparent;
                   (cell.Tag as VMTrackCellInfo).Headline = "Can only add cells in subsequent frames to the existing track.";
                }
                else
                {
                    // Any other cell in an eligible frame is clickable but unselected.
                    cell.Visualization.FillBrush = Brushes.Transparent;
                    (cell.Tag as VMTrackCellInfo).Headline = "Click to select this cell";
                }
                // Hover matches the outline color.
                cell.Visualization.HoverBrush = cell.Visualization.NormalBrush;
            }
        }

        /// <summary>
        /// A left click selects the cell unless it is an edge cell the analysis excludes; a right
        /// click clears the selection. Both pass through the SelectedCell setter, which ignores
        /// them outside eligible frames.
        /// </summary>
        private void CurrentCellClick(VMCellTracking cell, bool right)
        {
            if (!right)
            {
                if (mAnalysis.IncludeEdgeCells || !cell.Model.OnEdge)
                {
                    SelectedCell = cell;
                }
            }
            else
            {
                SelectedCell = null;
            }
        }

        /// <summary>
        /// Returns the first existing track that has a frame point for the cell, or null for a null
        /// cell or one no track contains.
        /// </summary>
        private VMTrackedCell FindTrackedCellFromSingleCell(VMCellTracking cell)
        {
            if (cell != null)
            {
                return mTrackedCells.FirstOrDefault(t => t.FindFramePointFromCell(cell) != null);
            }
            return null;
        }

        /// <summary>
        /// Writes the pending track to the console as F&lt;frame number&gt;C&lt;label&gt; items
        /// joined by dashes, in the dictionary's enumeration order; frame 5 label 12 and frame 6
        /// label 3 give F5C12-F6C3 once the trailing dash is cut. It needs at least one entry: with
        /// none, LastIndexOf returns -1 and Remove throws.
        /// </summary>
        private void Log()
        {
            string track = "";
            foreach (var slice in TrackToAdd)
            {
                track += "F" + slice.Key.Number.ToString() + "C" + slice.Value.Label.ToString() + "-";
            }
            Console.WriteLine("Tracking - Correction: Add track (" + track.Remove(track.LastIndexOf("-")) + ")");
        }
    }
}
