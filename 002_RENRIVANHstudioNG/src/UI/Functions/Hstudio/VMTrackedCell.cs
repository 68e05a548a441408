using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// ViewModel for the tracking of one cell.
    /// </summary>
    public class VMTrackedCell : VMBase
    {
        private bool mIsSelected;
        private bool mIsHighlighted;
        private VMTrackedCell mParent;
        public TrackedCellEnding CellEnding;
        private VMTrackedCellInFrame mFirstSetFramePoint;
        private VMTrackedCellInFrame mLastSetFramePoint;
        private VMTrackedCellInFrame mSelectedFramePoint;
        private bool mSelectedFrameIsBeforeSetPoints;
        private bool mSelectedFrameIsAfterSetPoints;

        /// <summary>
        /// The tracking analysis instance to which this tracked cell belongs.
        /// </summary>
        public VMTrackingAnalysis Analysis { get; set; }

        /// <summary>
        /// The model that defines this view model's data properties.
        /// </summary>
        public TrackedCell Model { get; set; }

        /// <summary>
        /// Name of the tracked cell (denotes the corresponding V++ cluster).
        /// </summary>
        public string Name => Model.Name;

        /// <summary>
        /// Numeric family number that is associated with each track.
        /// </summary>
        public int FamilyNumber => Model.FamilyNumber;

        /// <summary>
        /// Color that is associated with this tracked cell (and the corresponding cluster in the .vmwdb file).
        /// </summary>
        public Color Color
        {
            get
            {
                // Without a Model, the colour falls back to black.
                if (Model == null)
                    return Colors.Black;

                return Model.Color;
            }

            set
            {
                // Nothing is raised for an unchanged colour. Both brushes derive from the colour
                // and are announced with it.
                if (Model.Color != value)
                {
                    Model.Color = value;
                    NotifyPropertyChanged("Color");
                    NotifyPropertyChanged("ColorBrush");
                    NotifyPropertyChanged("ColorOpaqueBrush");
                }
            }
        }

        /// <summary>
        /// Opaque/Transparent (A=128) colr brush for easier WPF binding.
        /// </summary>
        public SolidColorBrush ColorOpaqueBrush
        {
            get
            {
                if (Model != null)
                {
                    // Color is a struct, so setting A on this local copy leaves Model.Color
                    // unchanged. A=128 is about half opacity. A new brush is created on every
                    // read.
                    var color = Model.Color;
                    color.A = 128;
                    return new SolidColorBrush(color);
                } 
                else
                {
                    return new SolidColorBrush(Colors.Black);
                }
            }
        }

        /// <summary>
        /// Solid color brush for easier WPF binding.
        /// </summary>
        public SolidColorBrush ColorBrush => new SolidColorBrush(Color);

        /// <summary>
        /// Flags if this cell is the currently selected one (in the user interface).
        /// </summary>
        public bool IsSelected
        {
            get { return mIsSelected; }

            set { SetProperty(ref mIsSelected, value); }
        }

        /// <summary>
        /// Flags if this cell is the currently highlighted one (in the user interface).
        /// </summary>
        public bool IsHighlighted
        {
            get { return mIsHighlighted; }

            set { SetProperty(ref mIsHighlighted, value); }
        }

        /// <summary>
        /// The parent tracked cell, if there is one.
        /// </summary>
        public VMTrackedCell Parent
        {
            get { return mParent; }

            set
            {
                // The colour, name and brush notifications follow on every set, even when
                // SetProperty finds the same parent.
                SetProperty(ref mParent, value);
                NotifyPropertyChanged("Color");
                NotifyPropertyChanged("Name");
                NotifyPropertyChanged("ColorBrush");
                NotifyPropertyChanged("ColorOpaqueBrush");
            }
        }

        /// <summary>
        /// Flags if this tracked cell has a parent.
        /// </summary>
        public bool HasParent => mParent != null;

        /// <summary>
        /// List of (sub-)tracked cells that have this as a parent.
        /// </summary>
        public List<VMTrackedCell> Children { get; }

        /// <summary>
        /// Number of child cells.
        /// </summary>
        public int NoOfChildren => Children.Count;

        /// <summary>
        /// Index of the first frame point that has a set cell.
        /// </summary>
        /// <remarks>
        /// Includes missed frames, excludes extrapolation reconstructed frames (where no cell was present).
        /// </remarks>
        public int FirstFramePointPresent => AllFramePoints.IndexOf(AllFramePoints.Where(p => p.CellIsSet).FirstOrDefault());

        /// <summary>
        /// List of framepoints for this tracked cell.
        /// </summary>
        /// <remarks>
        /// Includes missed frames, extrapolation results.
        /// </remarks>
        public List<VMTrackedCellInFrame> AllFramePoints => mFramePoints;

        /// <summary>
        /// List of framepoints for this tracked cell.
        /// </summary>
        /// <remarks>
        /// Excludes missed frames, includes extrapolation results.
        /// </remarks>
        public List<VMTrackedCellInFrame> SetFramePoints => mSetFramePoints;

        /// <summary>
        /// The first framepoint for which we have cell results (excludes extrapolation result points).
        /// </summary>
        public VMTrackedCellInFrame FirstSetFramePoint
        {
            get { return mFirstSetFramePoint; }
            // Only BuildFramePoints assigns FirstSetFramePoint and LastSetFramePoint.
            private set { SetProperty(ref mFirstSetFramePoint, value); }
        }

        /// <summary>
        /// The last framepoint for which we have cell results (excludes extrapolation result points).
        /// </summary>
        public VMTrackedCellInFrame LastSetFramePoint
        {
            get { return mLastSetFramePoint; }
            private set { SetProperty(ref mLastSetFramePoint, value); }
        }

        /// <summary>
        /// The currently selected frame point (only for a selected cell).
        /// </summary>
        public VMTrackedCellInFrame SelectedFramePoint => mSelectedFramePoint;

        /// <summary>
        /// Flags if the selected frame point is the first framepoint with a cell, or a missed one
        /// before the second
        /// </summary>
        public bool SelectedFramePointIsFirstSet => mSelectedIndexInSetFramePoints == 0;
        
        /// <summary>
        /// Gets the index in the array of set framepoints indicating the index of the currently selected framepoint.
        /// </summary>
        /// <remarks>
        /// A return of -1 indicates that there is no cell set for the current framepoint.
        /// </remarks>
        public int SelectedIndexInSetFramePoints => mSelectedIndexInSetFramePoints;

        /// <summary>
        /// Flags if the cell is extrapolated in frames previously to the observed.
        /// </summary>
        public bool SelectedFrameIsBeforeSetPoints
        {
            get { return mSelectedFrameIsBeforeSetPoints; }
            private set { SetProperty(ref mSelectedFrameIsBeforeSetPoints, value); }
        }

        /// <summary>
        /// Flags if the cell is extrapolated in frames after the observed.
        /// </summary>
        public bool SelectedFrameIsAfterSetPoints
        {
            get { return mSelectedFrameIsAfterSetPoints; }
            private set { SetProperty(ref mSelectedFrameIsAfterSetPoints, value); }
        }

        /// <summary>
        /// The last known position of the parent track, if it exists (relative device coordinates).
        /// </summary>
        /// <remarks>
        /// Usually the coordinates of the (or one of the) parent's track's last occurance in the frame.
        /// None, if there's no parent, or no last cell state was found for the parent.
        /// </remarks>
        public Vector? LastParentPositionUm
        {
            // Null when there is no parent or the parent has no set framepoint.
            get { return Parent?.LastSetFramePoint?.RelativeFamilyPositionUm; }
        }

        /// <summary>
        /// Command to open the color palette and customize the cell color.
        /// </summary>
        public ICommand ChooseColorCommand
        {
            get
            {
                // A new command instance is returned on every read of this property.
                return new RelayCommand(p =>
                {
                    var winPalette = new ColorPicker(Model.Color);
                    // The colour is applied only when the picker closes with a value; closing
                    // without a choice leaves it unchanged.
                    winPalette.Closed += (object s, EventArgs e) =>
                    {
                        if (winPalette.Color.HasValue)
                            Color = winPalette.Color.Value;
                    };

                    // Show is non-modal, so the command returns before any colour is chosen.
                    winPalette.Show();
                });
            }
        }

        private List<VMTrackedCellInFrame> mFramePoints = new List<VMTrackedCellInFrame>();
        private List<VMTrackedCellInFrame> mSetFramePoints = new List<VMTrackedCellInFrame>();
        /// <summary>
        /// -1 means no frame has been selected yet.
        /// </summary>
        private int mSelectedIndexInSetFramePoints = -1;

        /// <summary>
        /// Constructs a new default instance.
        /// </summary>
        public VMTrackedCell()
        {
            // Model stays null here. Color and ColorOpaqueBrush fall back to black, but Name and
            // FamilyNumber read Model directly.
            Children = new List<VMTrackedCell>();
        }

        /// <summary>
        /// Constructs a new instance given a model of type TrackedCell.
        /// </summary>
        /// <param name="analysis">The analysis to which the tracked cell belongs.</param>
        /// <param name="model">The model instance defining the data.</param>
        public VMTrackedCell(VMTrackingAnalysis analysis, TrackedCell model)
        {
            Analysis = analysis;
            Model = model;
            Children = new List<VMTrackedCell>();
        }

        /// <summary>
        /// Builds the framepoints based on the results for the tracking analysis run and the list of frames.
        /// </summary>
        /// <param name="frames">The frames assigned to the cells (the list of base frames should be equal)</param>
        /// <param name="result">The results for the tracking analysis run.</param>
        public void BuildFramePoints(IEnumerable<VMTrackFrame> frames, TrackingResult.TrackedCellResult result)
        {
            // New lists replace the old ones rather than being cleared, so lists handed out
            // earlier keep their old contents. The two notifications below announce the
            // replacement.
            mFramePoints = new List<VMTrackedCellInFrame>();
            mSetFramePoints = new List<VMTrackedCellInFrame>();

            // One framepoint per frame, in frame order. Set points also go to mSetFramePoints,
            // which is therefore an ordered subsequence of mFramePoints.
            foreach (VMTrackFrame frame in frames)
            {
                var trackFramePoint = result.Points[frame.Model];
                var framePoint = new VMTrackedCellInFrame(this, frame, trackFramePoint);
                mFramePoints.Add(framePoint);

                if (framePoint.CellIsSet)
                    mSetFramePoints.Add(framePoint);
            }

            // Both are null when no frame has a set cell.
            FirstSetFramePoint = mSetFramePoints.FirstOrDefault();
            LastSetFramePoint = mSetFramePoints.LastOrDefault();

            NotifyPropertyChanged("AllFramePoints");
            NotifyPropertyChanged("SetFramePoints");
        }

        /// <summary>
        /// Set an instance of a frame to act as the selected frame (will find according corresponding framepoint)
        /// and trigger updates.
        /// </summary>
        /// <param name="frame">The frame to set.</param>
        public void SetSelectedFrame(VMTrackFrame frame)
        {
            // Null when the frame is not part of this track.
            var newFramePoint = mFramePoints.FirstOrDefault(p => p.Frame == frame);

            // Nothing is recomputed while the selected framepoint stays the same.
            if (newFramePoint != mSelectedFramePoint)
            {
                mSelectedFramePoint = newFramePoint;
                NotifyPropertyChanged("SelectedFramePoint");

                // Counts set points up to and including the selected frame; the decrement below
                // turns the count into an index. Example with set flags [no, yes, no, yes, no]:
                // frame 3 gives count 2, so index 1. Frame 0 gives -1, which means before the set
                // points. Frame 2 keeps index 0, the set point before it; frame 4, past the last
                // set point, gets index 2 (mSetFramePoints.Count) and is flagged after. For a frame
                // not found, the loop runs to the end and isSetFramePoint reflects the last one.
                int newIndexInSetFramePoints = 0;
                bool isSetFramePoint = false;
                for (int i = 0; i < mFramePoints.Count; i++)
                {
                    isSetFramePoint = false;

                    if (mFramePoints[i].CellIsSet)
                    {
                        ++newIndexInSetFramePoints;
                        isSetFramePoint = true;
                    }

                    if (mFramePoints[i].Frame == frame)
                        break;
                }

                newIndexInSetFramePoints--;

                // Both flags are reset first, so at most one is true afterwards.
                SelectedFrameIsBeforeSetPoints = false;
                SelectedFrameIsAfterSetPoints = false;
                if (!isSetFramePoint && newIndexInSetFramePoints >= 0 && newIndexInSetFramePoints == mSetFramePoints.Count - 1)
                {
                    newIndexInSetFramePoints = mSetFramePoints.Count;
                    SelectedFrameIsAfterSetPoints = true;
                }
                else if (newIndexInSetFramePoints < 0)
                {
                    SelectedFrameIsBeforeSetPoints = true;
                }

                // SelectedFramePointIsFirstSet derives from the index, so both are announced only
                // when the index changes.
                if (newIndexInSetFramePoints != mSelectedIndexInSetFramePoints)
                {
                    mSelectedIndexInSetFramePoints = newIndexInSetFramePoints;
                    NotifyPropertyChanged("SelectedIndexInSetFramePoints");
                    NotifyPropertyChanged("SelectedFramePointIsFirstSet");
                }
            }
        }

        /// <summary>
        /// Gets the corresponding framepoint in the set framepoints if the next framepoint is not a set
        /// framepoint in and of itself.
        /// </summary>
        /// <param name="framePoint">The framepoint to find the 0<= next set framepoint for.</param>
        /// <returns>The framepoint that has set cell information to be as close (earlier) as possible to the given framepoint, or null.</returns>
        public VMTrackedCellInFrame GetPreviousSetFramePoint(VMTrackedCellInFrame framePoint)
        {
            // Fast path: the point is itself a set point with an earlier set point.
            int pointIndexInSetFramePoints = mSetFramePoints.IndexOf(framePoint);
            if (pointIndexInSetFramePoints > 0)
                return mSetFramePoints[pointIndexInSetFramePoints - 1];

            // Otherwise, walk back through all framepoints until one is found in the set list,
            // then return the set point before it. Index 0 is never tested, and an unknown point
            // has index -1 and skips the loop; both end in null.
            int pointIndexInAllFramePoints = mFramePoints.IndexOf(framePoint);
            
            while (pointIndexInAllFramePoints > 0 && (pointIndexInSetFramePoints = mSetFramePoints.IndexOf(mFramePoints[pointIndexInAllFramePoints])) < 0)
                --pointIndexInAllFramePoints;

            if (pointIndexInSetFramePoints > 0)
                return mSetFramePoints[pointIndexInSetFramePoints - 1];

            return null;
        }

        /// <summary>
        /// Gets the corresponding framepoint in the set framepoints if the next framepoint is not a set
        /// framepoint in and of itself.
        /// </summary>
        /// <param name="framePoint">The framepoint to find the 0<= next set framepoint for.</param>
        /// <returns>The framepoint that has set cell information to be as close as possible to the given framepoint, or null.</returns>
        public VMTrackedCellInFrame GetNextSetFramePoint(VMTrackedCellInFrame framePoint)
        {
            int pointIndexInSetFramePoints = mSetFramePoints.IndexOf(framePoint);
            // Fast path: the point is itself a set point with a later set point.
            if (pointIndexInSetFramePoints >= 0 && pointIndexInSetFramePoints < mSetFramePoints.Count - 1)
                return mSetFramePoints[pointIndexInSetFramePoints + 1];

            int pointIndexInAllFramePoints = mFramePoints.IndexOf(framePoint);
            // Otherwise, walk forward until a framepoint in the set list is found, then return the
            // set point after it. Returns null when that is the last set point.
            while (pointIndexInAllFramePoints < mFramePoints.Count - 1 && (pointIndexInSetFramePoints = mSetFramePoints.IndexOf(mFramePoints[pointIndexInAllFramePoints])) < 0)
                ++pointIndexInAllFramePoints;

            if (pointIndexInSetFramePoints >= 0 && pointIndexInSetFramePoints < mSetFramePoints.Count - 1)
                return mSetFramePoints[pointIndexInSetFramePoints + 1];

            return null;
        }

        /// <summary>
        /// Finds the corresponding framepoint for a given VMCellTracking to this tracked cell if it is contained.
        /// </summary>
        /// <param name="cell">The cell that maybe is represented by this track</param>
        /// <returns>The corresponding framepoint to the given track's cell or null if not contained.</returns>
        public VMTrackedCellInFrame FindFramePointFromCell(VMCellTracking cell)
        {
            // Matching the frame alone is not enough: the framepoint must hold a cell with the
            // same label as the given cell.
            VMTrackedCellInFrame framePoint = AllFramePoints.FirstOrDefault(p => p.Frame.Model == cell.Model.Frame);

            if (framePoint != null && framePoint.Cell != null && framePoint.Cell.Model.Label == cell.Model.Label)
                return framePoint;

            return null;
        }

        /// <summary>
        /// Tries to find for a frame among a given collection of cells a cell that corresponds to
        /// this tracked cell's representation for that same frame.
        /// </summary>
        /// <param name="frame">The frame to search for a representation among the cells.</param>
        /// <param name="amongCells">The collection of cells to search within</param>
        /// <returns>The corresponding tracking cell or null if not found.</returns>
        public VMCellTracking FindMatchingCellForFrame(VMTrackFrame frame, IEnumerable<VMCellTracking> amongCells)
        {
            VMTrackedCellInFrame framePoint = AllFramePoints.FirstOrDefault(p => p.Frame.Model == frame.Model);
            if (framePoint != null && framePoint.Cell != null)
            {
                // Labels are compared only among cells of that frame model. The first match is
                // returned.
                return amongCells.Where(c => c.Model.Frame == frame.Model).FirstOrDefault(c => c.Model.Label == framePoint.Cell.Model.Label);
            }

            return null;
        }
    }
}
