/*
 * Drives a dialog that records a cell division between two tracking frames: one cell in the parent
 * frame divides into two children in the child frame, or more than two when AllowManyChildren is
 * set. The constructor builds new VMCellTracking objects for both frames, locates the parent cell,
 * preselects the children its tracked cell already has in the child frame, and colours both
 * frames. Child clicks arrive through ChildFrameClickCommand, which updates SelectedChildren and
 * repaints the child frame. AddMitosisCommand passes the choice to the model's DivideTrack, logs
 * it to the console and closes the view. Closing without adding resets selection through
 * RequestClose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.ObjectModel;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;
using RENRIVAN.HstudioNG.Models.Legacy;
using System.Windows.Media;
using RENRIVAN.Common;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    public class VMMitosisView : VMView
    {
        private VMTrackingAnalysis mAnalysis;
        private ObservableCollection<VMTrackedCell> mTrackedCells = new ObservableCollection<VMTrackedCell>();

        public VMTrackFrame ParentFrame { get; }
        /// <summary>
        /// These are new view-model objects that share each frame cell's Model and TrackedCell,
        /// built in the constructor; all selection and brush changes in this view are made on them.
        /// </summary>
        public List<VMCellTracking> ParentFrameCells { get; }

        public VMTrackFrame ChildFrame { get; }
        public List<VMCellTracking> ChildFrameCells { get; }

        private VMCellTracking mSelectedParentCell;
        public VMCellTracking SelectedParentCell { get => mSelectedParentCell; private set
            {
                if (SetProperty(ref mSelectedParentCell, value))
                {
                    UpdateParentVisualizations();
                }
            } }

        private ObservableCollection<VMCellTracking> mSelectedChildren;
        public ObservableCollection<VMCellTracking> SelectedChildren { get => mSelectedChildren;
            private set
            {
                SetProperty(ref mSelectedChildren, value);
            } }

        /// <summary>
        /// When false, selecting a third child drops the one added last. It is switched on
        /// automatically if the existing division already has more than two children.
        /// </summary>
        private bool mAllowManyChildren;
        public bool AllowManyChildren { get => mAllowManyChildren; set => SetProperty(ref mAllowManyChildren, value); }

        /// <summary>
        /// Expects an object[] of three items: index 0 is the right-click flag and index 2 is the
        /// clicked cell; index 1 is not read. Any other parameter is ignored. A new command is
        /// built on each read.
        /// </summary>
        public RelayCommand ChildFrameClickCommand { get => new RelayCommand((p) =>
            {
                var pars = p as object[];
                if (pars != null && pars.Count() == 3)
                {
                    var cell = pars[2] as VMCellTracking;
                    if (cell != null)
                    {
                        ChildCellClick(cell, (bool)pars[0]);
                    }
                }
            });
        }

        /// <summary>
        /// Enabled for exactly two children, or for more than two when AllowManyChildren is set.
        /// After DivideTrack, the children are deselected and the parent is reselected before
        /// logging and closing.
        /// </summary>
        public RelayCommand AddMitosisCommand { get => new RelayCommand((p) =>
            {
                var selectedModelCells = SelectedChildren.Select((c) => c.Model).ToList();
                (mAnalysis.Model as TrackingAnalysis).DivideTrack(ParentFrame.Model, ChildFrame.Model, SelectedParentCell.TrackedCell.Model, selectedModelCells);
                SelectedChildren.ToList().ForEach((c) => c.IsSelected = false);
                mSelectedParentCell.IsSelected = true;
                Log();
                CloseView(false);
            }, (_) => SelectedChildren.Count() == 2 || (SelectedChildren.Count() > 2 && AllowManyChildren));
        }

        public VMMitosisView(VMTrackingAnalysis analysis, VMTrackFrame motherFrame, VMTrackFrame daughterFrame, VMTrackedCell selectedParentTrackedCell, ObservableCollection<VMTrackedCell> trackedCells)
        {
            mAnalysis = analysis;
            mTrackedCells = trackedCells;
            AllowManyChildren = false;

            ParentFrame = motherFrame;
            ParentFrameCells = ParentFrame.Cells.Select((c) => { var copy = new VMCellTracking(c.Model, c.TrackingAnalysis) { TrackedCell = c.TrackedCell}; return copy; }).ToList();

            ChildFrame = daughterFrame;
            ChildFrameCells = ChildFrame.Cells.Select((c) => { var copy = new VMCellTracking(c.Model, c.TrackingAnalysis) { TrackedCell = c.TrackedCell }; return copy; }).ToList();

            // Assigned through the field, so the setter's repaint is skipped here and the explicit
            // calls below paint both frames. SetSelectedChildCells reads this cell and
            // UpdateChildVisualizations reads SelectedChildren, which fixes the order of the next
            // calls.
            mSelectedParentCell = selectedParentTrackedCell.FindMatchingCellForFrame(motherFrame, ParentFrameCells);

            SetSelectedChildCells();
            UpdateParentVisualizations();
            UpdateChildVisualizations();
            // On close, the child copies are deselected and the parent is reselected, the same
            // reset AddMitosisCommand performs.
            RequestCloseView += RequestClose;
        }

        private void RequestClose()
        {
            ChildFrameCells.ForEach((c) => c.IsSelected = false);
            mSelectedParentCell.IsSelected = true;
        }

        /// <summary>
        /// Colour comes from the tracked cell that owns each cell, or dark gray if there is none.
        /// Edge cells are made fully transparent when the analysis excludes them. The selected
        /// parent is filled with its colour at 70% opacity.
        /// </summary>
        private void UpdateParentVisualizations()
        {
            foreach (VMCellTracking cell in ParentFrameCells)
            {
                var cellVM = FindTrackedCellFromSingleCell(cell);
                if (cellVM != null)
                {
                    cell.Visualization.NormalBrush = cellVM.ColorBrush;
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
                else
                {
                    if (cell == SelectedParentCell)
                    {
                        // The clone is changed rather than NormalBrush itself. NormalBrush may be
                        // the tracked cell's shared ColorBrush or the frozen Brushes.DarkGray, so
                        // the opacity change stays on this one cell.
                        cell.Visualization.FillBrush = cell.Visualization.NormalBrush.Clone();
                        cell.Visualization.FillBrush.Opacity = 0.7;

                        (cell.Tag as VMTrackCellInfo).Headline = null;
                    }
                }
                cell.Visualization.PerimeterThickness = 1.0f;
                // Hover uses the normal colour, so hovering adds no extra highlight; for hidden
                // edge cells it stays transparent.
                cell.Visualization.HoverBrush = cell.Visualization.NormalBrush;
            }
        }

        /// <summary>
        /// Uses the same colouring rules as the parent frame. Selected children get the 70% fill
        /// and a hint to right-click; the others get a clear fill and a hint to click.
        /// </summary>
        private void UpdateChildVisualizations()
        {
            foreach (VMCellTracking cell in ChildFrameCells)
            {
                var cellVM = FindTrackedCellFromSingleCell(cell);
                if (cellVM != null)
                {
                    cell.Visualization.NormalBrush = cellVM.ColorBrush;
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
                else
                {
                    if (SelectedChildren.Contains(cell))
                    {
                        cell.Visualization.FillBrush = cell.Visualization.NormalBrush.Clone();
                        cell.Visualization.FillBrush.Opacity = 0.7;

                        (cell.Tag as VMTrackCellInfo).Headline = "Right-click to un-select this cell as a child cell";
                    }
                    else
                    {
                        cell.Visualization.FillBrush = Brushes.Transparent;
                        (cell.Tag as VMTrackCellInfo).Headline = "Click to set this cell as a child cell";
                    }
                }
                cell.Visualization.PerimeterThickness = 1.0f;
                cell.Visualization.HoverBrush = cell.Visualization.NormalBrush;
            }
        }

        /// <summary>
        /// Rebuilds SelectedChildren from the model. It takes the tracked children of the parent's
        /// tracked cell whose first set frame point lies in the child frame, then matches each one
        /// to ChildFrameCells by label and frame GUID.
        /// </summary>
        private void SetSelectedChildCells()
        {
            SelectedChildren = new ObservableCollection<VMCellTracking>();

            var trackedChildren = SelectedParentCell.TrackedCell.Children.Where((c) => c.FirstSetFramePoint.Frame.GUID == ChildFrame.GUID).ToList();

            foreach(var trackedChild in trackedChildren)
            {
                var framePointInChild = trackedChild.AllFramePoints.SingleOrDefault((p) => p.Frame == ChildFrame);
                var found = ChildFrameCells.SingleOrDefault((c) => framePointInChild.Cell != null && c.Model.Label == framePointInChild.Cell.Model.Label && c.Model.Frame.GUID == framePointInChild.Cell.Model.Frame.GUID);
                if (found != null)
                {
                    SelectedChildren.Add(found);
                } else
                {
                    // A tracked child whose cell is not among ChildFrameCells gets no entry.
                    continue;
                }
            }
            // If the existing division already has more than two children, for example three,
            // AllowManyChildren is switched on so all of them stay selected and the command stays
            // enabled.
            if (SelectedChildren.Where((c) => c != null).Count() > 2)
            {
                AllowManyChildren = true;
            }
            NotifyPropertyChanged("SelectedChildren");
        }

        /// <summary>
        /// Only a left click on a cell that is not a hidden edge cell changes the parent; right
        /// clicks are ignored.
        /// </summary>
        private void ParentCellClick(VMCellTracking cell, bool right)
        {
            if (!right)
            {
                if (mAnalysis.IncludeEdgeCells || !cell.Model.OnEdge)
                {
                    SelectedParentCell = cell;
                }
            }
        }

        private void ChildCellClick(VMCellTracking cell, bool right)
        {
            if (!right)
            {
                // A left click adds an eligible cell that is not yet selected. With two selected
                // and more not allowed, the last one is replaced: with [A, B] selected, clicking C
                // gives [A, C].
                if ((mAnalysis.IncludeEdgeCells || !cell.Model.OnEdge) && !SelectedChildren.Contains(cell))
                {
                    if (SelectedChildren.Count() >= 2 && !AllowManyChildren)
                    {
                        SelectedChildren.Remove(SelectedChildren.Last());
                    }
                    SelectedChildren.Add(cell);
                    cell.IsSelected = true;
                }
            }
            else
            {
                // A right click removes the cell and clears its selection flag.
                SelectedChildren.Remove(cell);
                cell.IsSelected = false;
            }
            // The child frame is then repainted so its fills and hints match the new selection.
            NotifyPropertyChanged("SelectedChildren");
            UpdateChildVisualizations();
        }

        /// <summary>
        /// Returns the first tracked cell that has a frame point for this cell, or null when none
        /// does or the cell is null. Cells with no tracked cell are drawn dark gray.
        /// </summary>
        private VMTrackedCell FindTrackedCellFromSingleCell(VMCellTracking cell)
        {
            if (cell != null)
            {
                return mTrackedCells.FirstOrDefault((t) => t.FindFramePointFromCell(cell) != null);
            }
            return null;
        }

        /// <summary>
        /// Builds, for example, "Tracking - Correction: Division in frame 5(P-&gt;A, B)". Children
        /// are separated by commas with none after the last, and a child with no TrackedCell is
        /// written as "untracked id" plus its label.
        /// </summary>
        private void Log()
        {
            string str = "Tracking - Correction: Division in frame " + ParentFrame.Model.Number.ToString() + "(" + SelectedParentCell.TrackedCell.Name + "->";
            foreach (VMCellTracking cell in SelectedChildren)
            {
                str += (cell == SelectedChildren.Last() ? (cell.TrackedCell != null ? cell.TrackedCell.Name : "untracked id " + cell.Model.Label) : (cell.TrackedCell != null ? cell.TrackedCell.Name : "untracked id " + cell.Model.Label) + ", ");
            }
            str += ")";
            Console.WriteLine(str);
        }
    }
}
