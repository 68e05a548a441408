/*
 * Backs a view for joining two tracks. The user picks a tracked cell in a base frame and a cell in
 * an append frame, and the append command passes both to TrackingAnalysis.AppendTrack. Click
 * commands route into BaseCellClick and AppendCellClick, which change the selection properties.
 * Those setters repaint every cell of the matching frame and raise change notices for the derived
 * properties. Track membership is looked up on demand in the tracked-cell collection passed to the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media.Effects;
using System.Collections.ObjectModel;
using System.Windows.Media;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class VMAppendTrackView : VMView
    {
        #region Members
        /// <summary>
        /// Replaced by the collection passed to the constructor; FindTrackedCellFromSingleCell
        /// searches it.
        /// </summary>
        ObservableCollection<VMTrackedCell> mTrackedCells = new ObservableCollection<VMTrackedCell>();
        TrackingAnalysis mAnalysis;
        #endregion

        #region Properties
        public VMTrackFrame BaseFrame { get; }
        public List<VMCellTracking> BaseFrameCells { get;  }

        public VMTrackFrame AppendFrame { get; }
        public List<VMCellTracking> AppendFrameCells { get;  }

        VMCellTracking mSelectedBaseCell;
        public VMCellTracking SelectedBaseCell
        {
            get => mSelectedBaseCell;
            private set
            {
                if (SetProperty(ref mSelectedBaseCell, value))
                {
                    UpdateBaseVisualizations();
                    // The derived properties have no backing field, so bindings learn of their
                    // change only from these notices.
                    NotifyPropertyChanged(nameof(SelectedBaseTrackedCell));
                    NotifyPropertyChanged(nameof(SelectedBaseIsUntracked));
                }
            }
        }
        /// <summary>
        /// Null when nothing is selected or when the selected cell lies in no track.
        /// </summary>
        public VMTrackedCell SelectedBaseTrackedCell => FindTrackedCellFromSingleCell(SelectedBaseCell);
        /// <summary>
        /// True only for a selected cell that no track contains; with no selection it is false.
        /// </summary>
        public bool SelectedBaseIsUntracked => SelectedBaseCell != null && SelectedBaseTrackedCell == null;

        VMCellTracking mSelectedAppendCell;
        public VMCellTracking SelectedAppendCell
        {
            get => mSelectedAppendCell;
            private set
            {
                if (SetProperty(ref mSelectedAppendCell, value))
                {
                    UpdateAppendCellVisualizations();
                    // HasSelectedAppendCell also drives whether AppendTrackCommand can run, so it
                    // must be announced here.
                    NotifyPropertyChanged(nameof(HasSelectedAppendCell));
                    NotifyPropertyChanged(nameof(SelectedAppendTrackedCell));
                    NotifyPropertyChanged(nameof(SelectedAppendIsUntracked));
                }
            }
        }
        public bool HasSelectedAppendCell => SelectedAppendCell != null;
        public VMTrackedCell SelectedAppendTrackedCell => FindTrackedCellFromSingleCell(SelectedAppendCell);
        public bool SelectedAppendIsUntracked => SelectedAppendCell != null && SelectedAppendTrackedCell == null;
        #endregion

        #region Commands
        /// <summary>
        /// Each read builds a new RelayCommand. The parameter must be a three-element array:
        /// element 0 is the right-click flag and element 2 the clicked cell. Any other shape is
        /// ignored.
        /// </summary>
        public RelayCommand BaseFrameClickCommand => new RelayCommand(p =>
        {
            if (p is object[] parms && parms.Length == 3)
            {
                if (parms[2] is VMCellTracking cell)
                {
                    BaseCellClick(cell, (bool)parms[0]);
                }
            }
        });
        public RelayCommand AppendFrameClickCommand => new RelayCommand(p =>
        {
            if (p is object[] parms && parms.Length == 3)
            {
                if (parms[2] is VMCellTracking cell)
                {
                    AppendCellClick(cell, (bool)parms[0]);
                }
            }
        });

        /// <summary>
        /// Enabled only when an append cell is picked and the base cell belongs to a track, so both
        /// models handed to AppendTrack are non-null. Logging runs after the join, and the view
        /// then closes.
        /// </summary>
        public RelayCommand AppendTrackCommand => new RelayCommand(p =>
        {
            mAnalysis.AppendTrack(BaseFrame.Model, AppendFrame.Model, SelectedBaseTrackedCell.Model, SelectedAppendCell.Model);
            Log();
            CloseView(false);
        }, _ => HasSelectedAppendCell && SelectedBaseTrackedCell != null);
        #endregion

        #region Construction
        public VMAppendTrackView(TrackingAnalysis analysis, VMTrackFrame baseFrame, VMTrackFrame appendFrame, VMTrackedCell selectedBaseTrackedCell, ObservableCollection<VMTrackedCell> trackedCells)
        {
            mAnalysis = analysis;
            mTrackedCells = trackedCells;

            BaseFrame = baseFrame;
            // The view works on new VMCellTracking instances built from each frame cell's model
            // and analysis. Their brushes and headlines are what the update methods set.
            BaseFrameCells = BaseFrame.Cells.Select(c => new VMCellTracking(c.Model, c.TrackingAnalysis)).ToList();

            AppendFrame = appendFrame;
            AppendFrameCells = AppendFrame.Cells.Select(c => new VMCellTracking(c.Model, c.TrackingAnalysis)).ToList();

            // The field is assigned directly, skipping the setter. The two update calls below are
            // therefore what paint the initial state of both frames.
            mSelectedBaseCell = selectedBaseTrackedCell.FindMatchingCellForFrame(baseFrame, BaseFrameCells);
            UpdateBaseVisualizations();
            UpdateAppendCellVisualizations();
        }
        #endregion

        /// <summary>
        /// Repaints every base-frame cell. NormalBrush is the owning track's color, or DarkGray for
        /// untracked cells. Excluded edge cells become fully transparent. The selected cell is
        /// filled with its own color at 70% opacity and gets no hint. Every other cell gets a
        /// transparent fill and a hint.
        /// </summary>
        void UpdateBaseVisualizations()
        {
            foreach (var cell in BaseFrameCells)
            {
                var tracked = FindTrackedCellFromSingleCell(cell);
                if (tracked != null)
                {
                    cell.Visualization.NormalBrush = tracked.ColorBrush;
                }
                else
                {
                    cell.Visualization.NormalBrush = Brushes.DarkGray;
                }
                // Edge cells are hidden only while the analysis excludes them; the click handlers
                // refuse them under the same test.
                if (!mAnalysis.IncludeEdgeCells && cell.Model.OnEdge)
                {
                    cell.Visualization.FillBrush = Brushes.Transparent;
                    cell.Visualization.NormalBrush = Brushes.Transparent;
                    cell.Visualization.HoverBrush = Brushes.Transparent;
                }
                else if (cell == SelectedBaseCell)
                {
                    // Cloned because Opacity is changed next. The track's brush belongs to the
                    // track object, and Brushes.DarkGray is frozen and cannot be modified.
                    cell.Visualization.FillBrush = cell.Visualization.NormalBrush.Clone();
                    cell.Visualization.FillBrush.Opacity = 0.7;
                    (cell.Tag as VMTrackCellInfo).Headline = null;
                }
                else
                {
                    cell.Visualization.FillBrush = Brushes.Transparent;
                    (cell.Tag as VMTrackCellInfo).Headline = "Click to change parent cell to this cell";
                }
                cell.Visualization.PerimeterThickness = 1;
                // Hover matches the normal outline, so hovering gives no separate highlight; for
                // hidden edge cells this keeps the hover transparent.
                cell.Visualization.HoverBrush = cell.Visualization.NormalBrush;
            }
        }

        /// <summary>
        /// Same painting rules as the base frame, with append-specific hints; the selected cell
        /// tells how to unselect it.
        /// </summary>
        void UpdateAppendCellVisualizations()
        {
            foreach (var cell in AppendFrameCells)
            {
                var tracked = FindTrackedCellFromSingleCell(cell);
                if (tracked != null)
                {
                    cell.Visualization.NormalBrush = tracked.ColorBrush;
                }
                else
                {
                    cell.Visualization.NormalBrush = Brushes.DarkGray;
                }
                if (!mAnalysis.IncludeEdgeCells && cell.Model.OnEdge)
                {
                    cell.Visualization.FillBrush = Brushes.Transparent;
                    cell.Visualization.NormalBrush = Brushes.Transparent;
                    cell.Visualization.HoverBrush = Brushes.Transparent;
                }
                else if (cell == SelectedAppendCell)
                {
                    cell.Visualization.FillBrush = cell.Visualization.NormalBrush.Clone();
                    cell.Visualization.FillBrush.Opacity = 0.7;
                    (cell.Tag as VMTrackCellInfo).Headline = "Right-click to unselect this cell";
                }
                else
                {
                    cell.Visualization.FillBrush = Brushes.Transparent;
                    (cell.Tag as VMTrackCellInfo).Headline = "Click to set this cell/track to append to base track";
                }
                
                cell.Visualization.PerimeterThickness = 1;
                cell.Visualization.HoverBrush = cell.Visualization.NormalBrush;
            }
        }

        /// <summary>
        /// Right clicks do nothing here, so once set, the base selection can be moved but never
        /// cleared.
        /// </summary>
        void BaseCellClick(VMCellTracking cell, bool right)
        {
            if (!right)
            {
                if (mAnalysis.IncludeEdgeCells || !cell.Model.OnEdge)
                {
                    SelectedBaseCell = cell;
                }
            }
        }

        /// <summary>
        /// A left click selects an allowed cell. A right click clears the selection whichever cell
        /// was clicked, which disables the append command.
        /// </summary>
        void AppendCellClick(VMCellTracking cell, bool right)
        {
            if (!right)
            {
                if (mAnalysis.IncludeEdgeCells || !cell.Model.OnEdge)
                {
                    SelectedAppendCell = cell;
                }
            }
            else
            {
                SelectedAppendCell = null;
            }
        }

        /// <summary>
        /// Scans the tracked cells in order and returns the first whose FindFramePointFromCell
        /// finds this cell; null input gives null. Repainting calls this once per cell, so the cost
        /// grows with cells times tracks.
        /// </summary>
        VMTrackedCell FindTrackedCellFromSingleCell(VMCellTracking cell)
        {
            return cell == null ? null : mTrackedCells.FirstOrDefault(t => t.FindFramePointFromCell(cell) != null);
        }

        /// <summary>
        /// Writes one console line. For example, base frame 5, base track T1 and an untracked
        /// append cell labelled 12 give Tracking - Correction: Join track in frame 5(T1-&gt;Label
        /// 12). Each name comes from the selection's TrackedCell, falling back to the cell label.
        /// </summary>
        void Log()
        {
            var msg = "Tracking - Correction: Join track in frame " + BaseFrame.Number + "("; 
            var baseName = SelectedBaseCell.TrackedCell == null ? ("Label " + SelectedBaseCell.Model.Label) : SelectedBaseCell.TrackedCell.Name;
            var appendName = SelectedAppendCell.TrackedCell == null ? ("Label " + SelectedAppendCell.Model.Label) : SelectedAppendCell.TrackedCell.Name;
            msg += baseName + "->" + appendName + ")";
            Console.WriteLine(msg);
        }
    }
}
