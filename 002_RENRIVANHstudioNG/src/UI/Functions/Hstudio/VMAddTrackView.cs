/*
 * Drives a dialog for building one new cell track by hand. The user steps through the frames in
 * creation-time order, sees a previous frame and a current frame side by side, and picks at most
 * one cell per frame. The picks live in TrackToAdd, keyed by frame model: AddCell stores a pick
 * and advances both frames, RemoveCell drops the current frame's pick, and the move methods
 * restore each frame's selection from that dictionary. After each change the two visualization
 * passes recolour the cell wrappers from existing tracks, the new track and the selection.
 * AddTrackCommand hands the picks to the analysis once they cover a run of frames with no gap,
 * then logs them and closes the view.
 */
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class VMAddTrackView : VMView, INotifyPropertyChanged
    {
        /// <summary>
        /// Receives the finished track and supplies the IncludeEdgeCells setting used by clicks and
        /// by both visualization passes.
        /// </summary>
        private TrackingAnalysis mAnalysis;
        private VMTrackFrame mPreviousFrame;
        private List<VMCellTracking> mPreviousFrameCells;
        private VMTrackFrame mCurrentFrame;
        private List<VMCellTracking> mCurrentFrameCells;
        private VMCellTracking mPreviousCell;
        private List<VMTrackFrame> mTrackFrames;
        private VMCellTracking mSelectedCell;
        /// <summary>
        /// Picks for the new track, from frame model to the chosen cell model; being a dictionary,
        /// it holds at most one cell per frame.
        /// </summary>
        private Dictionary<ModelFrame, ModelCell> mTrackToAdd;

        #region Public Properties

        public VMTrackFrame PreviousFrame
        {
            get => mPreviousFrame;
            set
            {
                if (SetProperty(ref mPreviousFrame, value))
                {
                    // HasPreviousFrame is computed from this property and has no setter, so
                    // bindings are told here, and only when the frame actually changes.
                    this.NotifyPropertyChanged("HasPreviousFrame");
                }

            }
        }

        public bool HasPreviousFrame
        {
            get => PreviousFrame != null;
        }

        public List<VMCellTracking> PreviousFrameCells
        {
            get => mPreviousFrameCells;
            set => SetProperty(ref mPreviousFrameCells, value);

        }

        public VMTrackFrame CurrentFrame
        {
            get => mCurrentFrame;
            set
            {
                if (SetProperty(ref mCurrentFrame, value))
                {
                    this.NotifyPropertyChanged("HasCurrentFrame");
                }
            }
        }

        public List<VMCellTracking> CurrentFrameCells
        {
            get => mCurrentFrameCells;
            set => SetProperty(ref mCurrentFrameCells, value);

        }

        public bool HasCurrentFrame
        {
            get => CurrentFrame != null;
        }

        public VMCellTracking PreviousSelectedCell
        {
            get => mPreviousCell;
            private set
            {
                if (SetProperty(ref mPreviousCell, value))
                {
                    // Setting a different cell redraws the previous frame, so its fill marks the
                    // new selection.
                    UpdatePreviousFrameVisualizations();
                }
            }
        }

        public List<VMTrackFrame> TrackFrames
        {
            get => mTrackFrames;
            set => SetProperty(ref mTrackFrames, value);
        }

        public bool SelectedCellIsUntracked
        {
            // Reports only whether PreviousSelectedCell is set.
            get => PreviousSelectedCell != null;
        }

        public VMCellTracking SelectedCell
        {
            get => mSelectedCell;
            private set
            {
                //If the selected cell changed, update the visualizations
                if (SetProperty(ref mSelectedCell, value))
                {
                    // Fill and Headline depend on the selection, so the current frame is redrawn;
                    // the three flags are computed from SelectedCell and have no setters to raise
                    // them.
                    UpdateCurrentFrameVisualizations();
                    this.NotifyPropertyChanged("HasSelectedCell");
                    this.NotifyPropertyChanged("CanAddCell");
                    this.NotifyPropertyChanged("CanRemoveCell");
                }

                // Runs even when the value did not change, so reselecting the same cell still
                // marks it selected.
                if (SelectedCell != null)
                {
                    SelectedCell.IsSelected = true;
                }
            }
        }

        public bool HasSelectedCell
        {
            get => SelectedCell != null;
        }

        public bool CanMoveForward
        {
            // False with no current frame or on the last one; e.g. with 5 frames, index 3 can move
            // forward and index 4 cannot.
            get => CurrentFrame != null && TrackFrames.IndexOf(CurrentFrame) < TrackFrames.Count() - 1;
        }

        public bool CanMoveBackward
        {
            // IndexOf returns -1 for a null PreviousFrame, so moving back is allowed exactly when
            // a previous frame is shown.
            get => TrackFrames.IndexOf(PreviousFrame) >= 0;
        }

        public bool CanRemoveCell
        {
            // True only when the current frame already has a pick and that pick is the selected
            // cell.
            get => CurrentFrame != null &&
                TrackToAdd.ContainsKey(CurrentFrame.Model)
                && SelectedCell != null
                && TrackToAdd[CurrentFrame.Model] == SelectedCell.Model;
        }

        public bool CanAddCell
        {
            get
            {
                bool canAdd = true;
                if (SelectedCell == null)
                {
                    canAdd = false;
                }
                else
                {
                    // The Count check short-circuits first, so an empty track never reads
                    // CurrentFrame here. Choosing a different cell on a frame that already has a
                    // pick stays allowed and replaces that pick.
                    if (mTrackToAdd.Count > 0 && TrackToAdd.ContainsKey(CurrentFrame.Model) 
                        && TrackToAdd[CurrentFrame.Model] == SelectedCell.Model)
                    {
                        canAdd = false;
                    }
                }
                return canAdd;
            }
        }

        public string WarningMessage { get; set; }

        public bool NewTrackHasCells
        {
            get => mTrackToAdd.Count > 0;
        }

        #endregion

        #region Commands

        public RelayCommand CurrentFrameClickCommand
        {
            get
            {
                return new RelayCommand((p) =>
                {
                    // The view passes three items: a bool for the right mouse button in slot 0 and
                    // the clicked cell in slot 2; slot 1 is not read. Anything else is ignored,
                    // but a non-bool in slot 0 makes the cast throw.
                    object[] param = p as object[];
                    if (param != null && param.Length == 3)
                    {
                        if (param[2] is VMCellTracking cell)
                        {
                            CurrentCellClick(cell, (bool)param[0]);
                        }
                    }

                });
            }
        }

        public RelayCommand AddTrackCommand
        {
            get
            {
                return new RelayCommand((p) =>
                {
                    mAnalysis.AddTrack(this.TrackToAdd);
                    Log();
                   
                    this.CloseView(false);
                    
                }, (_) =>
                {
                    // Enabled only when at least one frame has a pick and TrackIsComplete finds no
                    // gap between the earliest and latest picked frames.
                    return TrackIsComplete && TrackToAdd.Count() > 0;
                });
            }
        }

        public RelayCommand RemoveCellCommand
        {
            get
            {
                return new RelayCommand((p) =>
                {
                    RemoveCell();
                }, (p) =>
                {
                    // Same rule as CanRemoveCell; the label, red minus icon and tooltip travel
                    // with the command for the button.
                    return CanRemoveCell;
                }, "Remove cell", RENRIVAN.UIBase.Metro.Icons.Icon(MahApps.Metro.IconPacks.PackIconMaterialKind.Minus, System.Windows.Media.Brushes.Red),
                "Remove this cell from the new track");
            }
        }

        public RelayCommand AddCellCommand
        {
            get
            {
                return new RelayCommand((p) =>
                {
                    AddCell(SelectedCell);
                }, (p) =>
                {
                    return CanAddCell;
                }, "Add cell", RENRIVAN.UIBase.Metro.Icons.Icon(MahApps.Metro.IconPacks.PackIconMaterialKind.Plus, System.Windows.Media.Brushes.Green),
                "Add this cell to the new track");
            }
        }

        public RelayCommand FrameForwardCommand
        {
            get
            {
                return new RelayCommand((p) =>
                {
                    // There is no can-execute check; CanMoveForward is raised separately after
                    // each move.
                    MoveFramesForward();
                });
            }
        }

        public RelayCommand FrameBackwardCommand
        {
            get
            {
                return new RelayCommand((p) =>
                {
                    MoveFramesBackward();
                });
            }
        }

        #endregion

        #region Constructor



        private ObservableCollection<VMTrackedCell> mTrackedCells = new ObservableCollection<VMTrackedCell>();

        public VMAddTrackView(TrackingAnalysis analysis, VMTrackFrame previousFrame, VMTrackFrame currentFrame
            , VMCellTracking selectedCell, ObservableCollection<VMTrackedCell> trackedCells
            , ObservableCollection<VMTrackFrame> trackFrames)
        {
            mAnalysis = analysis;
            // Sorted by CreateDateTime into a private list, so stepping and the gap check in
            // TrackIsComplete follow creation time whatever order the caller's collection has.
            mTrackFrames = trackFrames.OrderBy(f => f.Model.CreateDateTime).ToList();
            mTrackedCells = trackedCells;
            // Created before any selection is set, since the selection setters redraw cells and
            // those redraws read TrackToAdd.
            mTrackToAdd = new Dictionary<ModelFrame, ModelCell>();
            
            this.CurrentFrame = currentFrame;
            // Fresh wrappers around the same cell models; they must exist before SelectedCell is
            // set, because its setter iterates CurrentFrameCells.
            CurrentFrameCells = currentFrame.Cells.Select(c => new VMCellTracking(c.Model, c.TrackingAnalysis)).ToList();
            // The caller's cell is matched by model, not by wrapper. selectedCell must not be null
            // when the frame has cells, and SingleOrDefault throws if two wrappers share a model.
            SelectedCell = CurrentFrameCells.SingleOrDefault(c => c.Model == selectedCell.Model);
            

            this.PreviousFrame = previousFrame;
            // An empty list, not null, so the previous-frame redraw can iterate it when there is
            // no previous frame.
            PreviousFrameCells = new List<VMCellTracking>();
            if (this.PreviousFrame != null)
            {
                PreviousFrameCells = PreviousFrame.Cells.Select(c => new VMCellTracking(c.Model, c.TrackingAnalysis)).ToList();
                // Starts as the same wrapper as the current selection, which comes from the
                // current frame's list.
                PreviousSelectedCell = SelectedCell;
            }

            // Both redraws run explicitly because the setters redraw only when their value
            // changes, e.g. when no matching cell was found.
            UpdatePreviousFrameVisualizations();
            UpdateCurrentFrameVisualizations();

           

        }

        public Dictionary<ModelFrame, ModelCell> TrackToAdd
        {
            get => mTrackToAdd;
            set => SetProperty(ref mTrackToAdd, value);
        }

        #endregion


        

        public void AddCell(VMCellTracking cell)
        {
            // Dictionary.Add throws on an existing key, so an old pick for this frame is removed
            // first; this is how a different cell replaces the pick.
            if (TrackToAdd.ContainsKey(CurrentFrame.Model))
            {
                TrackToAdd.Remove(this.CurrentFrame.Model);
            }
            mTrackToAdd.Add(CurrentFrame.Model, cell.Model);
            // Advancing right after a pick lets the user click through a track one frame at a
            // time; the move also redraws both frames and raises the Can... flags. CurrentFrame
            // must not be null, since its Model is read first.
            MoveFramesForward();
            this.NotifyPropertyChanged("NewTrackHasCells");
            this.NotifyPropertyChanged("TrackToAdd");
            this.NotifyPropertyChanged("TrackIsComplete");
        }

        public void RemoveCell()
        {
            // Only the current frame's pick is dropped. The selection stays, so the redraw turns
            // its Headline back to the add prompt and its outline loses the light green.
            TrackToAdd.Remove(CurrentFrame.Model);
            UpdateCurrentFrameVisualizations();
            this.NotifyPropertyChanged("NewTrackHasCells");
            this.NotifyPropertyChanged("TrackToAdd");
            this.NotifyPropertyChanged("TrackIsComplete");

        }

        public bool TrackIsComplete
        {
            get
            {
                bool complete = true;
                // Fewer than two picks cannot have a gap. Otherwise every frame strictly between
                // the earliest and latest picked frames must have a pick. Example: frames F0 to F4
                // with picks on F1, F2 and F4 give start 1 and end 4; F3 is checked, has no pick,
                // and the track is incomplete.
                if (TrackToAdd.Count > 1)
                {
                    var startIndex = this.TrackFrames.Select(f => f.Model).ToList().IndexOf(mTrackToAdd.OrderBy(t => t.Key.CreateDateTime).First().Key);
                    var endIndex = this.TrackFrames.Select(f => f.Model).ToList().IndexOf(mTrackToAdd.OrderBy(t => t.Key.CreateDateTime).Last().Key);
                    for (int i = startIndex + 1; i < endIndex; i ++)
                    {
                        if (!TrackToAdd.ContainsKey(TrackFrames[i].Model))
                        {
                            complete = false;
                        }
                    }
                }

                return complete;
            }
        }

    

        private void MoveFramesBackward()
        {

            //Set current frame to previous frame, and update cells
            CurrentFrame = PreviousFrame;
            // PreviousFrame must not be null here, because its Cells are read right after it
            // becomes current.
            CurrentFrameCells = CurrentFrame.Cells.Select(c => new VMCellTracking(c.Model, c.TrackingAnalysis)).ToList();

            //Should be set to a cell on the current frame
            if (TrackToAdd.ContainsKey(CurrentFrame.Model))
            {
                SelectedCell = CurrentFrameCells.SingleOrDefault(c => c.Model == mTrackToAdd[CurrentFrame.Model]);
            }
            else
            {
                SelectedCell = null;
            }

            //Set previous frame to the frame before it, and update cells
            int index = TrackFrames.IndexOf(PreviousFrame);
            // index is the position of the frame that just became current. With frames [A, B, C]
            // and B at index 1, A becomes the previous frame; at index 0 there is nothing earlier,
            // and the previous frame is cleared.
            if (index > 0)
            {
                PreviousFrame = TrackFrames[index - 1];
                PreviousFrameCells = PreviousFrame.Cells.Select(c => new VMCellTracking(c.Model, c.TrackingAnalysis)).ToList();
            }
            else
            {
                PreviousFrame = null;
            }

            //Should be set to a cell on the previous frame
            if (PreviousFrame != null)
            {
                if (mTrackToAdd.ContainsKey(PreviousFrame.Model))
                {
                    // Restores the previous-frame highlight from that frame's pick, matched by
                    // model because the wrappers were just rebuilt.
                    PreviousSelectedCell = PreviousFrameCells.SingleOrDefault(c => c.Model == mTrackToAdd[PreviousFrame.Model]);
                }
            }          

            // Redrawn explicitly because the frames swapped even if the selections did not, and
            // the selection setters redraw only on a change.
            this.UpdateCurrentFrameVisualizations();
            this.UpdatePreviousFrameVisualizations();

            // These flags depend on frame positions and selections but have no setters, so they
            // are raised by hand after each move.
            this.NotifyPropertyChanged("CanMoveBackward");
            this.NotifyPropertyChanged("CanMoveForward");
            this.NotifyPropertyChanged("CanAddCell");
            this.NotifyPropertyChanged("CanRemoveCell");
        }

        private void MoveFramesForward()
        {
            //Set previous frame to current frame, and update cells
            this.PreviousFrame = this.CurrentFrame;
            // The frame being left becomes the previous frame, and its pick, if any, becomes
            // PreviousSelectedCell.
            this.PreviousFrameCells = this.PreviousFrame.Cells.Select(c => new VMCellTracking(c.Model, c.TrackingAnalysis)).ToList();

            //Should be set to a cell on the previous frame
            if (TrackToAdd.ContainsKey(PreviousFrame.Model))
            {
                this.PreviousSelectedCell = this.PreviousFrameCells.SingleOrDefault(c => c.Model == mTrackToAdd[PreviousFrame.Model]);
            }
            else
            {
                this.PreviousSelectedCell = null;
            }

            //Set current frame to the next frame, and update cells
            int index = TrackFrames.IndexOf(this.CurrentFrame);
            // With frames [A, B, C], from B (index 1) C becomes current; from C (index 2, the
            // last) CurrentFrame becomes null, which is how AddCell on the last frame ends.
            if (index < TrackFrames.Count() - 1)
            {
                this.CurrentFrame = TrackFrames[index + 1];
                this.CurrentFrameCells = this.CurrentFrame.Cells.Select(c => new VMCellTracking(c.Model, c.TrackingAnalysis)).ToList();
            }
            else
            {
                this.CurrentFrame = null;
            }

            //Should be set to a cell on the current frame
            if (CurrentFrame != null && mTrackToAdd.ContainsKey(this.CurrentFrame.Model))
            {
                // A frame already in the new track reopens with its pick selected, so the user
                // sees it and can change it.
                SelectedCell = CurrentFrameCells.SingleOrDefault(c => c.Model == mTrackToAdd[CurrentFrame.Model]);
            }
            else
            {
                SelectedCell = null;
            }

            this.UpdateCurrentFrameVisualizations();
            this.UpdatePreviousFrameVisualizations();

            this.NotifyPropertyChanged("CanMoveBackward");
            this.NotifyPropertyChanged("CanMoveForward");
            this.NotifyPropertyChanged("CanAddCell");
            this.NotifyPropertyChanged("CanRemoveCell");
        }

        /// <summary>
        /// Colours previous-frame cells in order of precedence: existing track colour or dark grey,
        /// then light green for the new track's pick, then full transparency for hidden edge cells.
        /// The selected or picked cell is filled, and hover always matches the final outline.
        /// </summary>
        private void UpdatePreviousFrameVisualizations()
        {
            foreach (var cell in PreviousFrameCells)
            {
                VMTrackedCell tracked = FindTrackedCellFromSingleCell(cell);
                if (tracked != null)
                {
                    // Outline takes the colour of the existing track that contains this cell.
                    cell.Visualization.NormalBrush = tracked.ColorBrush;
                }
                else
                {
                    //if there is no tracked cell for a particular cell, set the outline color as default
                    cell.Visualization.NormalBrush = System.Windows.Media.Brushes.DarkGray;
                }

                //Highlight the cell that is part of the new track
                if (PreviousFrame != null && TrackToAdd.ContainsKey(PreviousFrame.Model) && TrackToAdd[PreviousFrame.Model] == cell.Model)
                {
                    // On this frame the new track's pick overrides an existing track colour.
                    cell.Visualization.NormalBrush = System.Windows.Media.Brushes.LawnGreen;
                }

                //if the cell is on an edge and the user does not want to display cells that are on the edge, set it down to nothing
                if (!mAnalysis.IncludeEdgeCells && cell.Model.OnEdge == true)
                {
                    cell.Visualization.FillBrush = System.Windows.Media.Brushes.Transparent;
                    cell.Visualization.NormalBrush = System.Windows.Media.Brushes.Transparent;
                    cell.Visualization.HoverBrush = System.Windows.Media.Brushes.Transparent;
                }
                else if (cell == PreviousSelectedCell || (PreviousFrame != null && TrackToAdd.ContainsKey(PreviousFrame.Model) && TrackToAdd[PreviousFrame.Model] == cell.Model))
                {
                    //If the cell is selected, change the fill color to a trasparent shade of the outline color
                    cell.Visualization.FillBrush = cell.Visualization.NormalBrush.Clone();
                    // Brushes such as Brushes.LawnGreen are frozen shared WPF objects; the clone
                    // allows setting Opacity without changing the brush everywhere else.
                    cell.Visualization.FillBrush.Opacity = 0.7;
                    ((cell.Tag as VMTrackCellInfo).Headline) = null;

                }
                else
                {
                    cell.Visualization.FillBrush = System.Windows.Media.Brushes.Transparent;
                    
                }

                cell.Visualization.PerimeterThickness = 1;
                // Hover reuses the final outline, so hidden edge cells stay transparent on hover
                // too.
                cell.Visualization.HoverBrush = cell.Visualization.NormalBrush;
            }
        }

        /// <summary>
        /// Same pass for the current frame, with two differences: an existing track colour wins
        /// over the light green of the pick, and each visible cell's Headline tells the user what a
        /// click or Add cell will do. It relies on every cell's Tag being a VMTrackCellInfo.
        /// </summary>
        private void UpdateCurrentFrameVisualizations()
        {
            foreach (var cell in CurrentFrameCells)
            {
                VMTrackedCell tracked = FindTrackedCellFromSingleCell(cell);
                if (tracked != null)
                {
                    cell.Visualization.NormalBrush = tracked.ColorBrush;
                }
                else if (CurrentFrame != null && mTrackToAdd.ContainsKey(CurrentFrame.Model) && mTrackToAdd[CurrentFrame.Model] == cell.Model)
                {
                    cell.Visualization.NormalBrush = System.Windows.Media.Brushes.LawnGreen;
                }
                else
                {
                    //if there is no tracked cell for a particular cell, set the outline color as default
                    cell.Visualization.NormalBrush = System.Windows.Media.Brushes.DarkGray;
                }

                //if the cell is on an edge and the user does not want to display cells that are on the edge, set it down to nothing
                if (!mAnalysis.IncludeEdgeCells && cell.Model.OnEdge == true)
                {
                    // Edge cells are hidden entirely while the analysis excludes them; their
                    // Headline is left as it was.
                    cell.Visualization.FillBrush = System.Windows.Media.Brushes.Transparent;
                    cell.Visualization.NormalBrush = System.Windows.Media.Brushes.Transparent;
                    cell.Visualization.HoverBrush = System.Windows.Media.Brushes.Transparent;
                }
                else if (cell == SelectedCell && CurrentFrame != null && TrackToAdd.ContainsKey(CurrentFrame.Model) 
                    && TrackToAdd[CurrentFrame.Model] == cell.Model && TrackToAdd.ContainsKey(CurrentFrame.Model)
                    && SelectedCell != null && TrackToAdd[CurrentFrame.Model] == SelectedCell.Model)
                {
                    //If the cell is selected, change the fill color to a trasparent shade of the outline color
                    cell.Visualization.FillBrush = cell.Visualization.NormalBrush.Clone();
                    // The selected cell is already this frame's pick, so only right-click to
                    // unselect is offered, matching CanAddCell being false here.
                    cell.Visualization.FillBrush.Opacity = 0.7;
                    ((cell.Tag as VMTrackCellInfo).Headline) = "Click your right mouse button to unselect this cell.";
                }
                else if (cell == SelectedCell && CurrentFrame != null && TrackToAdd.ContainsKey(CurrentFrame.Model) 
                    && TrackToAdd[CurrentFrame.Model] != cell.Model)
                {
                    //If the cell is selected, change the fill color to a trasparent shade of the outline color
                    cell.Visualization.FillBrush = cell.Visualization.NormalBrush.Clone();
                    // The selected cell differs from this frame's pick, so Add cell would replace
                    // the pick.
                    cell.Visualization.FillBrush.Opacity = 0.7;
                    ((cell.Tag as VMTrackCellInfo).Headline) = "Press Add cell to change to this cell or right-click to unselect it";
                }
                else if (cell == SelectedCell && CurrentFrame != null && !TrackToAdd.ContainsKey(CurrentFrame.Model))
                {
                    //If the cell is selected, change the fill color to a trasparent shade of the outline color
                    cell.Visualization.FillBrush = cell.Visualization.NormalBrush.Clone();
                    // The selected cell is on a frame with no pick yet, so Add cell would add it.
                    cell.Visualization.FillBrush.Opacity = 0.7;
                    ((cell.Tag as VMTrackCellInfo).Headline) = "Press Add cell to add this cell to the new track or click the right mouse button to unselect it";
                }
                else
                {
                    // Unselected cells are left unfilled and prompt for a click.
                    cell.Visualization.FillBrush = System.Windows.Media.Brushes.Transparent;
                    ((cell.Tag as VMTrackCellInfo).Headline) = "Click to select this cell";
                }

                cell.Visualization.PerimeterThickness = 1;
                cell.Visualization.HoverBrush = cell.Visualization.NormalBrush;
            }
        }

        private void CurrentCellClick(VMCellTracking cell, bool right)
        {
            if (!right)
            {
                // A left click selects the cell unless it is an edge cell while edge cells are
                // excluded, since those are drawn fully transparent. A right click clears the
                // selection, whichever cell was clicked.
                if (mAnalysis.IncludeEdgeCells || !cell.Model.OnEdge == true)
                {
                    SelectedCell = cell;
                }

            }
            else
            {
                SelectedCell = null;
            }

        }

        private VMTrackedCell FindTrackedCellFromSingleCell(VMCellTracking cell)
        {
            if (cell != null)
            {
                // Returns the first existing track whose FindFramePointFromCell finds this cell;
                // if several match, list order decides.
                return mTrackedCells.FirstOrDefault(t => t.FindFramePointFromCell(cell) != null);
            }

            return null;

        }

        private void Log()
        {
            string logString = "";
            foreach (var t in TrackToAdd)
            {
                logString += "F" + t.Key.Number + "C" + t.Value.Label + "-";
            }
            // Each pick becomes F, the frame number, C, the cell label, joined by dashes; e.g.
            // frame 3 cell 5 and frame 4 cell 7 give F3C5-F4C7 once the trailing dash is cut. With
            // no picks, LastIndexOf gives -1 and Remove throws, which AddTrackCommand avoids by
            // requiring at least one pick.
            System.Console.WriteLine("Tracking - Correction: Add track (" + logString.Remove(logString.LastIndexOf("-")) + ")");
        }
    }
}
