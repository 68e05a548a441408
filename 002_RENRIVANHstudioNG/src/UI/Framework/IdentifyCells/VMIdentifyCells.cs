/*
 * Runs a SegmentationHandler over the loaded frame's holographic channel image, and over its
 * fluorescence image when the frame has one. The resulting threshold, marker and cell-region masks
 * are shown as indexed bitmaps, and the found objects as coloured, highlightable VMCell items.
 * Setting Frame, IsActive or the user mode only records a request. ActivateDeactivateAsync then
 * deactivates the running mode, switches the frame, applies the new mode's display flags and
 * activates it, repeating until applied and requested state agree. The nested VMUserMode classes
 * rerun all or part of the segmentation on a background task, or turn image clicks into
 * SegmentationManualStep entries in Settings, using the outer class's private handler, frame data
 * and Grab helpers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using RENRIVAN.ImageApplications.Segmentation;
using RENRIVAN.ImageProcessing;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;
using Point = System.Windows.Point;
using PixelFormats = System.Windows.Media.PixelFormats;
using Color = System.Windows.Media.Color;
using Colors = System.Windows.Media.Colors;
using BitmapPalette = System.Windows.Media.Imaging.BitmapPalette;
using Int32Rect = System.Windows.Int32Rect;
using WriteableBitmap = System.Windows.Media.Imaging.WriteableBitmap;

namespace RENRIVAN.HstudioNG.UI.Framework.IdentifyCells
{
    /// <summary>
    /// Owns one SegmentationHandler per loaded frame and one instance of each user mode, and
    /// publishes masks, cells and the last result as bindable properties.
    /// </summary>
    public class VMIdentifyCells : VMBase
    {
        /// <summary>
        /// Each mode is created once in the constructor; UserMode switches between these instances
        /// by reference, and the ManualModeIs properties compare against these exact objects.
        /// </summary>
        private readonly VMModeAdjustGeneral mModeGeneral;
        private readonly VMModeAdjustThreshold mModeThresholding;
        private readonly VMModeAdjustMinObjectSize mModeMinObjectSize;
        private readonly VMModeManualAddRemove mModeManualAddRemove;
        private readonly VMModeManualDeleteObject mModeManualDeleteObject;
        private readonly VMModeManualGrowShrink mModeManualGrowShrink;
        private readonly VMModeManualDefine mModeManualDefine;

        /// <summary>
        /// Wraps each object the handler reports, already turned into a ModelCell, into the VMCell
        /// shown in the view; it defaults to the plain VMCell constructor.
        /// </summary>
        private readonly Func<ModelCell, VMCell> mCellFactory;

        /// <summary>
        /// Guards ActivateDeactivateAsync so only one loop runs at a time; a call made while it
        /// runs returns at once, and the running loop sees the new request because it rechecks the
        /// fields on every pass.
        /// </summary>
        private bool mActivationRunning;
        /// <summary>
        /// Set by HandleFrameChanged so the activation loop reloads the same frame even though
        /// mFrame already equals mSetFrame.
        /// </summary>
        private bool mFrameReloadRequested;

        /// <summary>
        /// Applied state: mUserMode, mFrame and mIsActive are what the activation loop last put in
        /// place, while mSetUserMode, mSetFrame and mSetIsActive hold what the public properties
        /// asked for; the loop runs until each pair matches.
        /// </summary>
        private VMUserMode mUserMode;
        private VMFrame mFrame;
        /// <summary>
        /// Created in SwitchFrame for the loaded frame and disposed there when that frame is
        /// replaced or cleared; it is set before mFrame, so a non-null mFrame implies a handler.
        /// </summary>
        private SegmentationHandler mHandler;
        /// <summary>
        /// Taken from the channel image when a frame loads, passed to SegmentationResult in
        /// CreateResult, and reset to zero when the frame is cleared.
        /// </summary>
        private int mFrameWidth;
        private int mFrameHeight;
        private double mFrameXYScaleUmPerPixel;

        /// <summary>
        /// A value of zero or more selects the cell to highlight by label and takes precedence over
        /// the position; -1 turns label matching off.
        /// </summary>
        private int mCellLabelToHighlight;
        /// <summary>
        /// Position in micrometres, compared with each cell's PositionUm; null means no
        /// position-based highlight.
        /// </summary>
        private Point? mCellPositionToHighlight;

        private VMIdentifyCellsResult mResult;
        private bool mIsCalculating;
        private VMUserMode mSetUserMode;
        private WriteableBitmap mThresholdImage;
        private WriteableBitmap mMarkerImage;
        private WriteableBitmap mCellRegionImage;
        /// <summary>
        /// Backing fields for the display toggles, loaded from the applied mode's flags by the
        /// activation loop.
        /// </summary>
        private bool mShowThreshold;
        private bool mShowMarkers;
        private bool mShowCellRegion;
        private bool mShowOutlines;
        private VMIdentifyCellsDrawingObject mDrawingObject;
        private bool mUpdateInProgress;
        private bool mIsActive;
        private bool mSetIsActive;

        /// <summary>
        /// Raised by NotifyManualStepAddedAsync after a manual step has been stored and an update
        /// has been awaited, only while the mode that added the step is still active.
        /// </summary>
        public event System.Action ManualStepAdded;


        public VMFrame Frame
        {
            get { return mSetFrame; }
            set
            {
                // Only the request is stored here; RunActivation does the actual loading, and its
                // task is not awaited, so the frame may still be loading when the setter returns.
                if (SetProperty(ref mSetFrame, value))
                {
                    NotifyPropertyChanged("FrameIsSet");
                    RunActivation();
                }
            }
        }
        private VMFrame mSetFrame;

        /// <summary>
        /// Reports the requested frame, so it can be true while SwitchFrame found no usable image
        /// and left nothing loaded.
        /// </summary>
        public bool FrameIsSet { get { return Frame != null; } }


        public VMIdentifyCellsSettings Settings { get; }

        public VMIdentifyCellsResult Result
        {
            get { return mResult; }
            private set { SetProperty(ref mResult, value); }
        }

        public bool IsCalculating
        {
            get { return mIsCalculating; }
            private set
            {
                if (SetProperty(ref mIsCalculating, value))
                {
                    // Makes WPF query CanExecute again on its commands, so anything bound to
                    // IsCalculating is re-evaluated at the start and end of a calculation.
                    CommandManager.InvalidateRequerySuggested();
                }
            }
        }


        /// <summary>
        /// The getter returns the requested mode; the ManualModeIs properties and
        /// NoManualModeActive are computed from it, so they are raised here together.
        /// </summary>
        public VMUserMode UserMode
        {
            get { return mSetUserMode; }
            private set
            {
                if (SetProperty(ref mSetUserMode, value))
                {
                    NotifyPropertyChanged("ManualModeIsAddRemove");
                    NotifyPropertyChanged("ManualModeIsGrowShrink");
                    NotifyPropertyChanged("ManualModeIsDeleteObject");
                    NotifyPropertyChanged("ManualModeIsDefine");
                    NotifyPropertyChanged("NoManualModeActive");

                    RunActivation();
                }
            }
        }


        public WriteableBitmap ThresholdImage
        {
            get { return mThresholdImage; }
            private set { SetProperty(ref mThresholdImage, value); }
        }

        public WriteableBitmap MarkerImage
        {
            get { return mMarkerImage; }
            private set { SetProperty(ref mMarkerImage, value); }
        }

        public WriteableBitmap CellRegionImage
        {
            get { return mCellRegionImage; }
            private set { SetProperty(ref mCellRegionImage, value); }
        }

        public List<VMCell> Cells
        {
            get { return mCells; }
            private set { SetProperty(ref mCells, value); }
        }


        public bool ShowThreshold
        {
            get { return mShowThreshold; }
            set
            {
                // Writes into the requested mode's own flag, so the choice stays with that mode
                // and is loaded back whenever the activation loop applies that mode again.
                if (SetProperty(ref mShowThreshold, value))
                {
                    UserMode.ShowThreshold = mShowThreshold;
                }
            }
        }

        public bool ShowMarkers
        {
            get { return mShowMarkers; }
            set
            {
                if (SetProperty(ref mShowMarkers, value))
                {
                    UserMode.ShowMarkers = mShowMarkers;
                }
            }
        }

        public bool ShowCellRegion
        {
            get { return mShowCellRegion; }
            set
            {
                if (SetProperty(ref mShowCellRegion, value))
                {
                    UserMode.ShowCellRegion = mShowCellRegion;
                }
            }
        }

        public bool ShowOutlines
        {
            get { return mShowOutlines; }
            set
            {
                // Recolouring is needed because hiding outlines is done by making every cell
                // transparent.
                if (SetProperty(ref mShowOutlines, value))
                {
                    UserMode.ShowOutlines = mShowOutlines;
                    UpdateCellColors();
                }
            }
        }

        public bool ShowEdgeCells
        {
            get { return mShowEdgeCells; }
            set
            {
                // Edge cells are hidden by giving them a transparent colour in UpdateCellColors;
                // the cells stay in the list.
                if (SetProperty(ref mShowEdgeCells, value))
                {
                    UpdateCellColors();
                }
            }
        }

        public bool ManualModeIsAddRemove
        {
            get { return UserMode == mModeManualAddRemove; }
            // Setting false returns to the general mode whatever mode is current, so clearing this
            // while another manual mode is active also leaves that mode.
            set { UserMode = value ? mModeManualAddRemove : mModeGeneral; }
        }

        /// <summary>
        /// Also true in the threshold and minimum-size adjustment modes, which are not manual
        /// modes.
        /// </summary>
        public bool NoManualModeActive
        {
            get
            {
                return !ManualModeIsAddRemove && !ManualModeIsGrowShrink && !ManualModeIsDeleteObject &&
                       !ManualModeIsDefine;
            }
        }

        public bool ManualModeIsGrowShrink
        {
            get { return UserMode == mModeManualGrowShrink; }
            set { UserMode = value ? mModeManualGrowShrink : mModeGeneral; }
        }

        public bool ManualModeIsDeleteObject
        {
            get { return UserMode == mModeManualDeleteObject; }
            set { UserMode = value ? mModeManualDeleteObject : mModeGeneral; }
        }

        public bool ManualModeIsDefine
        {
            get { return UserMode == mModeManualDefine; }
            set { UserMode = value ? mModeManualDefine : mModeGeneral; }
        }

        public bool ManualModeDefineSnapToBoundary
        {
            get { return mManualModeDefineSnapToBoundary; }
            set { SetProperty(ref mManualModeDefineSnapToBoundary, value); }
        }


        /// <summary>
        /// Turned off by the grow/shrink mode while an operation is open, so wheel input resizes
        /// the object instead of zooming, and turned on again when it ends.
        /// </summary>
        public bool ImagePanZoomAllowed
        {
            get { return mImagePanZoomAllowed; }
            private set { SetProperty(ref mImagePanZoomAllowed, value); }
        }

        public bool ImageCellInfoEnabled
        {
            get { return mImageCellInfoEnabled; }
            private set { SetProperty(ref mImageCellInfoEnabled, value); }
        }


        public VMIdentifyCellsDrawingObject DrawingObject
        {
            get { return mDrawingObject; }
            private set { SetProperty(ref mDrawingObject, value); }
        }

        public bool UpdateInProgress
        {
            get { return mUpdateInProgress; }
            private set { SetProperty(ref mUpdateInProgress, value); }
        }

        public VMIdentifyCellsDebugView DebugView { get; }


        /// <summary>
        /// The getter returns the requested state; the applied state in mIsActive changes only once
        /// the activation loop has deactivated or activated the mode.
        /// </summary>
        public bool IsActive
        {
            get { return mSetIsActive; }
            set
            {
                if (SetProperty(ref mSetIsActive, value))
                {
                    RunActivation();
                }
            }
        }


        /// <summary>
        /// Read when a frame loads, to decide whether CellRegionImage is created, and on every
        /// update, to decide whether cell regions are computed and grabbed.
        /// </summary>
        public bool CalculateCellRegions { get; set; }


        public ICommand ImageClickCommand
        {
            get
            {
                // A new RelayCommand is built on every get. Its parameter is an object[3]: a bool
                // that is true for the right button, the pixel Point, and the VMCell under the
                // pointer or null.
                return new RelayCommand
                (
                    (p) =>
                    {
                        // Input is ignored until a frame has actually been loaded; mFrame is the
                        // applied frame, not the requested one.
                        if (mFrame != null)
                        {
                            var a = p as object[];
                            if (a != null && a.Length == 3)
                            {
                                // The casts to int truncate the pixel coordinates, so 12.9 becomes
                                // 12.
                                var posPix = (Point)a[1];
                                if ((bool)a[0])
                                {
                                    UserMode.HandleRightClick((int)posPix.X, (int)posPix.Y, a[2] as VMCell);
                                }
                                else
                                {
                                    UserMode.HandleLeftClick((int)posPix.X, (int)posPix.Y, a[2] as VMCell);
                                }
                            }
                        }
                    }
                );
            }
        }

        public ICommand ImageWheelCommand
        {
            get
            {
                // The parameter is an object[3]: the pixel Point, the wheel delta as an int, and
                // the VMCell under the pointer or null.
                return new RelayCommand
                (
                    (p) =>
                    {
                        if (mFrame != null)
                        {
                            var a = p as object[];
                            if (a != null && a.Length == 3)
                            {
                                var posPix = (Point)a[0];
                                UserMode.HandleWheel((int)posPix.X, (int)posPix.Y, (int)a[1], a[2] as VMCell);
                            }
                        }
                    }
                );
            }
        }

        public ICommand ImageMoveCommand
        {
            get
            {
                // The parameter is an object[2]: the pixel Point and the VMCell under the pointer
                // or null.
                return new RelayCommand
                (
                    (p) =>
                    {
                        if (mFrame != null)
                        {
                            var a = p as object[];
                            if (a != null && a.Length == 2)
                            {
                                var posPix = (Point)a[0];
                                UserMode.HandleMove((int)posPix.X, (int)posPix.Y, a[1] as VMCell);
                            }
                        }
                    }
                );
            }
        }


        public System.Action<object> AdjustmentThresholdBeginAction
        {
            // The view calls these at the start and end of an adjustment; the argument is ignored
            // and only the requested user mode changes.
            get { return o => { UserMode = mModeThresholding; }; }
        }

        public System.Action<object> AdjustmentMinSizeBeginAction
        {
            get { return o => { UserMode = mModeMinObjectSize; }; }
        }

        public System.Action<object> AdjustmentEndAction
        {
            get { return o => { UserMode = mModeGeneral; }; }
        }


        /// <summary>
        /// Starts as an empty list and is replaced, never set to null, which UpdateCellColors and
        /// the adjustment modes rely on.
        /// </summary>
        private List<VMCell> mCells = new List<VMCell>();

        private bool mShowEdgeCells = true;

        private bool mManualModeDefineSnapToBoundary = true;

        private bool mImagePanZoomAllowed = true;
        private bool mImageCellInfoEnabled = true;

        public VMIdentifyCells(Func<ModelCell, VMCell> cellFactory = null)
        {
            // Settings and the debug view must exist before the modes, and the modes before
            // UserMode is set.
            mCellFactory = cellFactory ?? (c => new VMCell(c));

            Settings = new VMIdentifyCellsSettings();
            DebugView = new VMIdentifyCellsDebugView(Settings);

            mModeGeneral = new VMModeAdjustGeneral(this);
            mModeThresholding = new VMModeAdjustThreshold(this);
            mModeMinObjectSize = new VMModeAdjustMinObjectSize(this);
            mModeManualAddRemove = new VMModeManualAddRemove(this);
            mModeManualDeleteObject = new VMModeManualDeleteObject(this);
            mModeManualGrowShrink = new VMModeManualGrowShrink(this);
            mModeManualDefine = new VMModeManualDefine(this);

            // With no frame and inactive, this runs one pass of the activation loop at once:
            // mUserMode is null, so the general mode's flags (threshold off, markers off, outlines
            // on) are copied in, and UpdateCellColors returns on the empty cell list.
            UserMode = mModeGeneral;

            Settings.PropertyChanged += (s, e) =>
            {
                // Only HandlerSettings changes matter. The debug view always gets them, but the
                // mode reruns only while the view is requested active.
                if (e.PropertyName == "HandlerSettings")
                {
                    DebugView.UpdateHandlerSettings(Settings.HandlerSettings);
                    if (IsActive)
                    {
                        UserMode.HandleSettingsChanged();
                    }
                }
            };
        }


        /// <summary>
        /// Switches highlighting from label to position. The cell's position is kept, so after the
        /// cells are rebuilt the nearest new cell within 5 micrometres is highlighted; null clears
        /// it.
        /// </summary>
        public void HighlightCellByPosition(VMCell cell)
        {
            mCellLabelToHighlight = -1;
            mCellPositionToHighlight = cell != null ? ModelCellTools.PositionUm(cell.Model) : (Point?)null;
            UpdateCellColors();
        }

        public void CancelManualMode()
        {
            UserMode = mModeGeneral;
        }

        /// <summary>
        /// Rebuilds the cell list from the objects the handler already holds, without running
        /// segmentation; nothing happens when no frame is loaded.
        /// </summary>
        public void RefreshCells()
        {
            if (mHandler != null)
            {
                GrabObjects();
            }
        }


        /// <summary>
        /// Callers in this class discard the returned task.
        /// </summary>
        private Task RunActivation()
        {
            return ActivateDeactivateAsync();
        }

        /// <summary>
        /// Brings applied state in line with requested state in a fixed order: deactivate the
        /// running mode, switch the frame, apply the mode's display flags, activate.
        /// </summary>
        private async Task ActivateDeactivateAsync()
        {
            if (mActivationRunning)
            {
                return;
            }

            mActivationRunning = true;
            try
            {
                // Each await lets the setters run and change requests. For example, setting Frame
                // during a deactivation calls RunActivation, which returns because of
                // mActivationRunning, and this condition then takes another pass.
                while ((mIsActive != mSetIsActive) || (mFrame != mSetFrame) || (mUserMode != mSetUserMode) ||
                       mFrameReloadRequested)
                {
                    // The mode is stopped before anything changes, so its update task is cancelled
                    // and awaited before SwitchFrame disposes the handler it uses.
                    if (mIsActive)
                    {
                        if (mFrame != null)
                        {
                            await mUserMode.DeactivateAsync();
                        }

                        mIsActive = false;
                    }

                    // mFrameReloadRequested is cleared before switching, so a reconstruction event
                    // raised during SwitchFrame sets it again and causes another pass.
                    if (mFrame != mSetFrame || mFrameReloadRequested)
                    {
                        mFrameReloadRequested = false;
                        SwitchFrame(mSetFrame);
                    }

                    if (mUserMode != mSetUserMode)
                    {
                        mUserMode = mSetUserMode;

                        // The backing fields are set directly instead of through the setters,
                        // which would write the values back into the mode; the notifications are
                        // then raised by hand.
                        mShowThreshold = mUserMode.ShowThreshold;
                        mShowMarkers = mUserMode.ShowMarkers;
                        mShowOutlines = mUserMode.ShowOutlines;

                        NotifyPropertyChanged("ShowThreshold");
                        NotifyPropertyChanged("ShowMarkers");
                        NotifyPropertyChanged("ShowOutlines");

                        UpdateCellColors();
                    }

                    // The mode is activated only when a frame actually loaded, but mIsActive is
                    // still set, so the loop can end when SwitchFrame found no usable image.
                    if (mSetIsActive)
                    {
                        if (mFrame != null)
                        {
                            mUserMode.Activate();
                        }

                        mIsActive = true;
                    }
                }
            }
            finally
            {
                mActivationRunning = false;
            }
        }

        private void SwitchFrame(VMFrame frame)
        {
            // Clean up if needed

            if (mFrame != null)
            {
                // Unsubscribing before the handler is disposed stops a late reconstruction event
                // from requesting a reload of the old frame.
                mFrame.Model.FrameChanged -= HandleFrameChanged;

                DebugView.FrameUnset();

                mHandler.Dispose();

                mFrame = null;
                mFrameWidth = 0;
                mFrameHeight = 0;
                mFrameXYScaleUmPerPixel = 0;
                mHandler = null;
                Result = null;
                ThresholdImage = null;
                MarkerImage = null;
                CellRegionImage = null;
                // An empty list rather than null keeps UpdateCellColors and the adjustment modes
                // working.
                Cells = new List<VMCell>();
            }

            // Set new one if required

            if (frame == null)
            {
                return;
            }

            // Each early return leaves mFrame null, so the commands ignore input and the
            // activation loop does not activate the mode.
            var h = frame.Model.Holographic;
            if (h == null)
            {
                return;
            }

            var i = h.GetChannelImage();
            // A channel image must exist and have a positive width and height.
            if (i == null || i.Width <= 0 || i.Height <= 0)
            {
                return;
            }

            var d = i.GetData();
            // The segmentation input must be a valid unmanaged buffer of 32-bit float grey pixels;
            // otherwise both the data and the image are disposed before returning.
            if (d == null || !d.ValidUnmanaged || d.Format != PixelFormats.Gray32Float)
            {
                d?.Dispose();
                i.Dispose();
                return;
            }

            mHandler = new SegmentationHandler();

            // Image
            var pImage = new IPImage(d.Width, d.Height, IPImage.DataFormat.Float32, d.Data,
                d.DataRowStridePixels) { Min = i.MinValue, Max = i.MaxValue };

            // Set images

            if (frame.Model.HasFluorescence)
            {
                var pImageF = frame.Model.GetFluorescenceImage();
                if (pImageF == null)
                {
                    return;
                }

                mHandler.SetImages(pImage, pImageF);
            }
            else
            {
                mHandler.SetImage(pImage);
            }


            // Prepare masks
            var palette = new Color[256];

            // Only indices 0 and 255 are set; the other entries stay default(Color), which has
            // zero alpha, so only pixels of value 255 show in the mask colour.
            palette[0] = Colors.Transparent;
            palette[255] = Colors.Red;
            ThresholdImage = new WriteableBitmap(d.Width, d.Height, 96.0, 96.0, PixelFormats.Indexed8,
                new BitmapPalette(palette));
            // The same array is reused for each bitmap with only index 255 changed, giving red
            // threshold, blue marker and orchid cell-region masks.
            palette[255] = Colors.Blue;
            MarkerImage = new WriteableBitmap(d.Width, d.Height, 96.0, 96.0, PixelFormats.Indexed8,
                new BitmapPalette(palette));
            // Without this bitmap, GrabCellRegionMask has nothing to write into, so it is called
            // only when CalculateCellRegions is true.
            if (CalculateCellRegions)
            {
                palette[255] = Colors.Orchid;
                CellRegionImage = new WriteableBitmap(d.Width, d.Height, 96.0, 96.0, PixelFormats.Indexed8,
                    new BitmapPalette(palette));
            }


            // Store

            mFrame = frame;
            // Width, height and scale come from the channel image and are used by CreateResult.
            mFrameWidth = i.Width;
            mFrameHeight = i.Height;
            mFrameXYScaleUmPerPixel = i.XYscaleUmPerPixel;

            // Subscribing after mFrame is assigned lets HandleFrameChanged compare the event's
            // frame with the loaded one.
            mFrame.Model.FrameChanged += HandleFrameChanged;

            // Clean up

            d.Dispose();
            i.Dispose();

            // Load debug

            DebugView.FrameSet(mHandler);
        }

        /// <summary>
        /// Requests a reload through the activation loop, so the mode is deactivated before the
        /// frame is reloaded with a fresh handler and new masks, and activated again afterwards.
        /// </summary>
        private void HandleFrameChanged(ModelFrame frame, ModelFrame.FrameChange change, object arg)
        {
            // Events for any frame other than the loaded one, or for changes other than
            // Reconstruction, are ignored; mFrame?.Model makes the test fail when nothing is
            // loaded.
            if (frame == mFrame?.Model && change == ModelFrame.FrameChange.Reconstruction)
            {
                mFrameReloadRequested = true;
                RunActivation();
            }
        }


        /// <summary>
        /// Sets each cell's outline colour from ShowOutlines and ShowEdgeCells, then marks at most
        /// one cell as highlighted.
        /// </summary>
        private void UpdateCellColors()
        {
            if (!mCells.Any())
            {
                return;
            }

            // Outlines off makes every cell transparent; edge cells hidden makes edge cells
            // transparent and the rest yellow; otherwise every cell is yellow.
            if (!ShowOutlines)
            {
                mCells.ForEach(c => c.Color = Colors.Transparent);
            }
            else if (!ShowEdgeCells)
            {
                mCells.Where(c => !c.Model.OnEdge).ForEach(c => c.Color = Colors.Yellow);
                mCells.Where(c => c.Model.OnEdge).ForEach(c => c.Color = Colors.Transparent);
            }
            else
            {
                mCells.ForEach(c => c.Color = Colors.Yellow);
            }

            // Every flag is cleared first, so the previous highlight goes away even when no cell
            // matches.
            mCells.ForEach(c => c.IsHighlighted = false);
            VMCell cellToHighlight = null;
            if (mCellLabelToHighlight >= 0)
            {
                cellToHighlight = mCells.FirstOrDefault(c => c.Model.Label == mCellLabelToHighlight);
            }
            else if (mCellPositionToHighlight.HasValue)
            {
                var posUm = mCellPositionToHighlight.Value;
                // Sorting by squared distance gives the same order as by distance without a square
                // root. The nearest cell is taken only when under 5 micrometres away, so one 3
                // right and 4 up, exactly 5, is not highlighted.
                var cellClosest = mCells.OrderBy(c => (ModelCellTools.PositionUm(c.Model) - posUm).LengthSquared)
                    .First();
                if ((ModelCellTools.PositionUm(cellClosest.Model) - posUm).Length < 5)
                {
                    cellToHighlight = cellClosest;
                }
            }

            if (cellToHighlight != null)
            {
                cellToHighlight.IsHighlighted = true;
            }
        }

        /// <summary>
        /// The bitmap's back buffer is wrapped as a Gray8 image with the bitmap's own stride, which
        /// matches Indexed8 at one byte per pixel; the handler writes the mask into it, then the
        /// whole area is marked dirty so WPF redraws it on Unlock.
        /// </summary>
        private void GrabThresholdMask()
        {
            var mask = mThresholdImage;
            mask.Lock();
            mHandler.GetThresholdMask(new IPImage(mask.PixelWidth, mask.PixelHeight, IPImage.DataFormat.Gray8,
                mask.BackBuffer, mask.BackBufferStride));
            mask.AddDirtyRect(new Int32Rect(0, 0, mask.PixelWidth, mask.PixelHeight));
            mask.Unlock();
        }

        /// <summary>
        /// Same pattern as GrabThresholdMask; it needs CellRegionImage, which exists only when
        /// CalculateCellRegions was true at load time.
        /// </summary>
        private void GrabCellRegionMask()
        {
            var mask = mCellRegionImage;
            mask.Lock();
            mHandler.GetCellRegionMask(new IPImage(mask.PixelWidth, mask.PixelHeight, IPImage.DataFormat.Gray8,
                mask.BackBuffer, mask.BackBufferStride));
            mask.AddDirtyRect(new Int32Rect(0, 0, mask.PixelWidth, mask.PixelHeight));
            mask.Unlock();
        }

        /// <summary>
        /// Same pattern as GrabThresholdMask, filling the blue marker overlay.
        /// </summary>
        private void GrabMarkerMask()
        {
            var mask = mMarkerImage;
            mask.Lock();
            mHandler.GetMarkerMask(new IPImage(mask.PixelWidth, mask.PixelHeight, IPImage.DataFormat.Gray8,
                mask.BackBuffer, mask.BackBufferStride));
            mask.AddDirtyRect(new Int32Rect(0, 0, mask.PixelWidth, mask.PixelHeight));
            mask.Unlock();
        }

        private void GrabObjects()
        {
            // Assigning a new list raises PropertyChanged for Cells. Each object is tied to the
            // loaded frame's model, so mFrame must be set.
            Cells = mHandler.GetObjects()
                .Select(o => mCellFactory(new ModelCell(o, mFrame.Model)))
                .ToList();

            // Recolouring also reapplies the label or position highlight to the new cell objects.
            UpdateCellColors();
        }

        /// <summary>
        /// Packs the current cells, frame size and scale with the settings the last update ran
        /// with, and the handler's cell-region gap count, into a new Result.
        /// </summary>
        private void CreateResult(SegmentationUserSettings settings)
        {
            var result = new VMIdentifyCellsResult();

            // A new SegmentationUserSettings is built from the snapshot, so later edits to the
            // settings object are not the one held by the result; mCells must already hold the
            // freshly grabbed cells.
            result.SegmentationResult = new SegmentationResult(mFrame.Model,
                new SegmentationUserSettings(settings),
                mCells.Select(c => c.Model), mFrameWidth, mFrameHeight, mFrameXYScaleUmPerPixel);

            result.CellRegionGapPixelCount = mHandler.GetCellRegionGapPixelCount();

            Result = result;
        }

        private void GrabDebug()
        {
            DebugView.GrabDebug();
        }


        public class VMIdentifyCellsResult
        {
            public SegmentationResult SegmentationResult { get; set; }
            public int CellRegionGapPixelCount { get; set; }
        }


        /// <summary>
        /// Base mode with a single update in flight. Activate starts an update, settings changes
        /// start another unless one is running, and DeactivateAsync cancels and waits for it;
        /// subclasses override the input handlers and, when needed, the update.
        /// </summary>
        public abstract class VMUserMode : VMBase
        {
            protected VMIdentifyCells mMain;

            /// <summary>
            /// Replaced at the start of each update; DeactivateAsync cancels the current one.
            /// </summary>
            protected CancellationTokenSource mAbortCTS;

            protected bool mIsActive;
            protected bool mIsUpdateRunning;
            /// <summary>
            /// Task of the last update started; RunUpdateAsync hands it back to callers while that
            /// update runs, and DeactivateAsync awaits it.
            /// </summary>
            protected Task mUpdateTask;

            /// <summary>
            /// True only while DeactivateAsync runs, so NotifyManualStepAddedAsync does not raise
            /// ManualStepAdded during a shutdown.
            /// </summary>
            protected bool mIsDeactivating;

            /// <summary>
            /// Per-mode display defaults, set in each constructor and changed by the outer Show
            /// setters; the activation loop copies them into the view when the mode is applied.
            /// </summary>
            public bool ShowThreshold;
            public bool ShowMarkers;
            public bool ShowOutlines;
            public bool ShowCellRegion;


            /// <summary>
            /// A second call while active does nothing, so only one update is started per
            /// activation.
            /// </summary>
            public void Activate()
            {
                if (!mIsActive)
                {
                    mIsActive = true;
                    RunUpdateAsync();
                }
            }

            /// <summary>
            /// Cancels the running update, waits for it to finish, lets the subclass release
            /// interactive state, and only then marks the mode inactive; the finally block clears
            /// both flags even if the awaited task throws.
            /// </summary>
            public async Task DeactivateAsync()
            {
                if (!mIsActive)
                {
                    return;
                }

                try
                {
                    mIsDeactivating = true;

                    mAbortCTS?.Cancel();
                    // Cancelled updates swallow OperationCanceledException themselves, so this
                    // await normally completes without throwing.
                    await (mUpdateTask ?? Task.CompletedTask);

                    OnDeactivated();
                }
                finally
                {
                    mIsDeactivating = false;
                    mIsActive = false;
                }
            }

            /// <summary>
            /// If an update is already running, none is started; the full update loop rechecks
            /// UpdateRequired and so still picks up the new settings.
            /// </summary>
            public void HandleSettingsChanged()
            {
                RunUpdateAsync();
            }

            public virtual void HandleLeftClick(int x, int y, VMCell cell)
            {
            }

            public virtual void HandleRightClick(int x, int y, VMCell cell)
            {
            }

            public virtual void HandleWheel(int x, int y, int delta, VMCell cell)
            {
            }

            public virtual void HandleMove(int x, int y, VMCell cell)
            {
            }


            protected virtual void OnDeactivated()
            {
            }

            /// <summary>
            /// Full segmentation update used by the general and manual modes: runs the handler off
            /// the UI thread until its state matches the latest settings, then publishes masks,
            /// cells, result and debug data.
            /// </summary>
            protected virtual async Task RunUpdateInternalAsync()
            {
                if (mIsUpdateRunning)
                {
                    return;
                }

                mIsUpdateRunning = true;
                try
                {
                    // Nothing happens when the handler already matches the settings, so repeated
                    // settings notifications cost little.
                    if (!mMain.mHandler.UpdateRequired(mMain.Settings.HandlerSettings,
                        SegmentationHandler.UpdateMode.Full))
                    {
                        return;
                    }

                    mMain.IsCalculating = true;

                    mAbortCTS = new CancellationTokenSource();
                    var cancel = mAbortCTS.Token;

                    SegmentationUserSettings usedSettings;

                    do
                    {
                        // Settings are snapshotted on each pass, so the result describes the
                        // settings of the pass that finished last.
                        usedSettings = new SegmentationUserSettings(mMain.Settings.UserSettings);
                        var handlerSettings = mMain.Settings.HandlerSettings;

                        try
                        {
                            // The handler work runs on a thread-pool thread; the await returns to
                            // the UI context, where the bitmaps and Cells are touched afterwards.
                            await Task.Run(() =>
                            {
                                mMain.mHandler.Update(handlerSettings, SegmentationHandler.UpdateMode.Full, cancel);
                                if (mMain.CalculateCellRegions)
                                {
                                    mMain.mHandler.UpdateCellRegion(cancel);
                                }
                            });
                        }
                        catch (OperationCanceledException)
                        {
                        }

                        // A cancelled or requested-inactive view leaves without grabbing anything,
                        // so the masks and cells keep their previous contents.
                        if (!mMain.IsActive || cancel.IsCancellationRequested)
                        {
                            return;
                        }
                    } while (mMain.mHandler.UpdateRequired(mMain.Settings.HandlerSettings,
                        SegmentationHandler.UpdateMode.Full));

                    // Runs once the handler matches the settings. If a setting changes during a
                    // pass, the loop above runs again, and two quick changes during one pass are
                    // covered by a single extra pass. Cells must be grabbed before CreateResult,
                    // which reads mCells.
                    mMain.GrabThresholdMask();
                    mMain.GrabMarkerMask();
                    mMain.GrabObjects();
                    if (mMain.CalculateCellRegions)
                    {
                        mMain.GrabCellRegionMask();
                    }

                    mMain.CreateResult(usedSettings);

                    mMain.GrabDebug();
                }
                finally
                {
                    // Also runs on the early returns, including the first one, where IsCalculating
                    // was never set.
                    mMain.IsCalculating = false;
                    mIsUpdateRunning = false;
                }
            }

            /// <summary>
            /// Does nothing when no one listens to ManualStepAdded. Otherwise it waits for the
            /// update, then 250 ms more, and raises the event only if the mode is still active and
            /// not being deactivated.
            /// </summary>
            protected async Task NotifyManualStepAddedAsync()
            {
                if (mMain.ManualStepAdded != null)
                {
                    await RunUpdateAsync();
                    await Task.Delay(250);

                    if (mIsActive && !mIsDeactivating)
                    {
                        mMain.ManualStepAdded?.Invoke();
                    }
                }
            }


            /// <summary>
            /// While an update runs, the running task is returned instead of starting a new one, so
            /// callers that await it wait for the current run.
            /// </summary>
            private Task RunUpdateAsync()
            {
                if (!mIsUpdateRunning)
                {
                    mUpdateTask = RunUpdateInternalAsync();
                }

                return mUpdateTask;
            }
        }


        /// <summary>
        /// Default mode: outlines on, no masks, the base full update, and no input handling.
        /// </summary>
        public class VMModeAdjustGeneral : VMUserMode
        {
            public VMModeAdjustGeneral(VMIdentifyCells main)
            {
                mMain = main;
                ShowThreshold = false;
                ShowMarkers = false;
                ShowOutlines = true;
                ShowCellRegion = true;
            }
        }

        public class VMModeAdjustThreshold : VMUserMode
        {
            public VMModeAdjustThreshold(VMIdentifyCells main)
            {
                mMain = main;
                ShowThreshold = true;
                ShowMarkers = false;
                ShowOutlines = false;
                ShowCellRegion = true;
            }


            /// <summary>
            /// Updates only up to the threshold stage while it is still out of date, and refreshes
            /// the threshold overlay after every pass so the view follows the adjustment; it
            /// neither sets IsCalculating nor builds a Result.
            /// </summary>
            protected override async Task RunUpdateInternalAsync()
            {
                mIsUpdateRunning = true;
                try
                {
                    mAbortCTS = new CancellationTokenSource();
                    var cancel = mAbortCTS.Token;

                    // When nothing is required, the loop body is skipped, but GrabDebug below
                    // still runs.
                    while (mMain.mHandler.UpdateRequired(mMain.Settings.HandlerSettings,
                        SegmentationHandler.UpdateMode.Threshold))
                    {
                        try
                        {
                            await Task.Run(() =>
                            {
                                mMain.mHandler.Update(mMain.Settings.HandlerSettings,
                                    SegmentationHandler.UpdateMode.Threshold, cancel);
                                if (mMain.CalculateCellRegions)
                                {
                                    mMain.mHandler.UpdateCellRegion(cancel);
                                }
                            });
                        }
                        catch (OperationCanceledException)
                        {
                        }

                        if (cancel.IsCancellationRequested)
                        {
                            return;
                        }

                        // The object list no longer matches the changed threshold, so it is
                        // cleared; the check avoids a PropertyChanged when it is already empty.
                        if (mMain.Cells.Any())
                        {
                            mMain.Cells = new List<VMCell>();
                        }

                        mMain.GrabThresholdMask();
                        if (mMain.CalculateCellRegions)
                        {
                            mMain.GrabCellRegionMask();
                        }
                    }

                    mMain.GrabDebug();
                }
                finally
                {
                    mIsUpdateRunning = false;
                }
            }
        }

        public class VMModeAdjustMinObjectSize : VMUserMode
        {
            public VMModeAdjustMinObjectSize(VMIdentifyCells main)
            {
                mMain = main;
                ShowThreshold = false;
                ShowMarkers = true;
                ShowOutlines = false;
                ShowCellRegion = false;
            }


            /// <summary>
            /// Updates up to the marker stage while needed; the threshold and marker overlays are
            /// refreshed after every pass, and the stale cell list is cleared.
            /// </summary>
            protected override async Task RunUpdateInternalAsync()
            {
                mIsUpdateRunning = true;
                try
                {
                    mAbortCTS = new CancellationTokenSource();
                    var cancel = mAbortCTS.Token;

                    while (mMain.mHandler.UpdateRequired(mMain.Settings.HandlerSettings,
                        SegmentationHandler.UpdateMode.Marker))
                    {
                        try
                        {
                            await Task.Run(() =>
                            {
                                mMain.mHandler.Update(mMain.Settings.HandlerSettings,
                                    SegmentationHandler.UpdateMode.Marker, cancel);
                                if (mMain.CalculateCellRegions)
                                {
                                    // The cell-region step here runs with CancellationToken.None,
                                    // so a cancel stops only the marker update inside this pass.
                                    mMain.mHandler.UpdateCellRegion(CancellationToken.None);
                                }
                            });
                        }
                        catch (OperationCanceledException)
                        {
                        }

                        if (cancel.IsCancellationRequested)
                        {
                            return;
                        }

                        if (mMain.Cells.Any())
                        {
                            mMain.Cells = new List<VMCell>();
                        }

                        mMain.GrabThresholdMask();
                        mMain.GrabMarkerMask();
                        if (mMain.CalculateCellRegions)
                        {
                            mMain.GrabCellRegionMask();
                        }
                    }

                    mMain.GrabDebug();
                }
                finally
                {
                    mIsUpdateRunning = false;
                }
            }
        }

        /// <summary>
        /// Left click adds an Add step at the pixel; right click adds a Remove step only when the
        /// handler reports an object there.
        /// </summary>
        public class VMModeManualAddRemove : VMUserMode
        {
            public VMModeManualAddRemove(VMIdentifyCells main)
            {
                mMain = main;
                ShowThreshold = true;
                ShowMarkers = true;
                ShowOutlines = true;
                ShowCellRegion = true;
            }


            public override void HandleLeftClick(int x, int y, VMCell cell)
            {
                var s = new SegmentationManualStep();
                s.type = SegmentationManualStepType.Add;
                // The casts to ushort keep the low 16 bits, so a coordinate of -1 would be stored
                // as 65535.
                s.pars.Add((ushort)x);
                s.pars.Add((ushort)y);
                mMain.Settings.AddManualStep(s);

                // The returned task is not awaited, so the click handler returns at once.
                NotifyManualStepAddedAsync();
            }

            public override void HandleRightClick(int x, int y, VMCell cell)
            {
                if (mMain.mHandler.IsObjectAt(x, y))
                {
                    var s = new SegmentationManualStep();
                    s.type = SegmentationManualStepType.Remove;
                    s.pars.Add((ushort)x);
                    s.pars.Add((ushort)y);
                    mMain.Settings.AddManualStep(s);

                    NotifyManualStepAddedAsync();
                }
            }
        }

        public class VMModeManualDeleteObject : VMUserMode
        {
            public VMModeManualDeleteObject(VMIdentifyCells main)
            {
                mMain = main;
                ShowThreshold = true;
                ShowMarkers = true;
                ShowOutlines = true;
                ShowCellRegion = true;
            }


            /// <summary>
            /// A click that hits no object adds nothing.
            /// </summary>
            public override void HandleLeftClick(int x, int y, VMCell cell)
            {
                if (mMain.mHandler.IsObjectAt(x, y))
                {
                    var s = new SegmentationManualStep();
                    s.type = SegmentationManualStepType.Delete;
                    s.pars.Add((ushort)x);
                    s.pars.Add((ushort)y);
                    mMain.Settings.AddManualStep(s);

                    NotifyManualStepAddedAsync();
                }
            }
        }

        public class VMModeManualGrowShrink : VMUserMode
        {
            /// <summary>
            /// Open interactive session, or null when none; BeginOp, AcceptOp and CancelOp each
            /// pair it with the handler's EndInteractive.
            /// </summary>
            private SegmentationHandler.ManualGrowShrinkOperation mOp;


            public VMModeManualGrowShrink(VMIdentifyCells main)
            {
                mMain = main;
                ShowThreshold = true;
                ShowMarkers = false;
                ShowOutlines = true;
                ShowCellRegion = true;
            }


            /// <summary>
            /// Clicks cycle the operation: an active one is accepted, an existing but inactive one
            /// is cancelled, and with none a new one begins at the pixel; input is ignored while an
            /// update runs.
            /// </summary>
            public override void HandleLeftClick(int x, int y, VMCell cell)
            {
                if (mIsUpdateRunning)
                {
                    return;
                }

                if (mOp != null && mOp.IsActive)
                {
                    AcceptOp();
                }
                else if (mOp != null)
                {
                    CancelOp();
                }
                else
                {
                    BeginOp(x, y);
                }

                mMain.GrabDebug();
            }

            public override void HandleWheel(int x, int y, int delta, VMCell cell)
            {
                if (mIsUpdateRunning)
                {
                    return;
                }

                if (mOp != null && mOp.IsActive)
                {
                    // The step is 5 only when Control alone is held, since the test is equality,
                    // and 1 otherwise; a positive delta grows, and zero or negative shrinks.
                    var s = Keyboard.Modifiers == ModifierKeys.Control ? 5 : 1;
                    if (delta > 0)
                    {
                        mOp.Grow((byte)s);
                    }
                    else
                    {
                        mOp.Shrink((byte)s);
                    }

                    // The mask and cells are regrabbed after each step, so the preview follows the
                    // wheel.
                    mMain.GrabThresholdMask();
                    mMain.GrabObjects();
                    mMain.GrabDebug();
                }
            }

            public override void HandleRightClick(int x, int y, VMCell cell)
            {
                if (mIsUpdateRunning)
                {
                    return;
                }

                CancelOp();
            }


            /// <summary>
            /// Closing the session here runs before the activation loop switches frames, so the
            /// handler is never disposed with a session open.
            /// </summary>
            protected override void OnDeactivated()
            {
                CancelOp();
            }


            private void BeginOp(int x, int y)
            {
                // If Begin rejects the pixel, the session is closed again and mOp stays null, so
                // the next click tries again.
                mOp = mMain.mHandler.BeginInteractiveGrowShrink();
                if (!mOp.Begin(x, y))
                {
                    mMain.mHandler.EndInteractive();
                    mOp = null;
                    return;
                }

                // Pan, zoom and cell info are turned off while the operation runs, and the active
                // label is highlighted; GrabObjects below applies that highlight.
                mMain.ImagePanZoomAllowed = false;
                mMain.ImageCellInfoEnabled = false;
                mMain.mCellLabelToHighlight = mOp.ActiveLabel;

                mMain.GrabThresholdMask();
                mMain.GrabObjects();
            }

            private void AcceptOp()
            {
                if (mOp == null)
                {
                    return;
                }

                // The step is taken from the operation before EndInteractive closes the session.
                var s = mOp.GetStep();
                mMain.mHandler.EndInteractive();
                mOp = null;
                mMain.ImagePanZoomAllowed = true;
                mMain.ImageCellInfoEnabled = true;
                mMain.mCellLabelToHighlight = -1;

                mMain.Settings.AddManualStep(s);

                NotifyManualStepAddedAsync();
            }

            private void CancelOp()
            {
                if (mOp == null)
                {
                    return;
                }

                // Regrabbing afterwards shows the mask and cells without the preview changes.
                mMain.mHandler.EndInteractive();
                mOp = null;
                mMain.ImagePanZoomAllowed = true;
                mMain.ImageCellInfoEnabled = true;
                mMain.mCellLabelToHighlight = -1;

                mMain.GrabThresholdMask();
                mMain.GrabObjects();
            }
        }

        public class VMModeManualDefine : VMUserMode
        {
            /// <summary>
            /// Boundary being drawn, created on the first click or move together with a fresh
            /// DrawingObject, and set back to null once a step is stored or the mode ends.
            /// </summary>
            private SegmentationHandler.ManualDefineOperation mOp;


            public VMModeManualDefine(VMIdentifyCells main)
            {
                mMain = main;
                ShowThreshold = true;
                ShowMarkers = true;
                ShowOutlines = true;
                ShowCellRegion = true;
            }


            public override void HandleLeftClick(int x, int y, VMCell cell)
            {
                if (mIsUpdateRunning)
                {
                    return;
                }

                if (mOp == null)
                {
                    mOp = mMain.mHandler.BeginInteractiveDefineBoundary();
                    mMain.DrawingObject = new VMIdentifyCellsDrawingObject();
                }

                // A click while the draw point sits on the home point closes the outline; only an
                // outline that encloses an area becomes a step, and otherwise the click is ignored
                // and the drawing stays open.
                if (mOp.DrawPointAtHome && mOp.HasHomePoint)
                {
                    if (mOp.EnclosesArea)
                    {
                        var s = mOp.GetStep();
                        mMain.mHandler.EndInteractive();
                        mOp = null;
                        mMain.Settings.AddManualStep(s);

                        NotifyManualStepAddedAsync();
                    }

                    return;
                }

                // Snapping is used when enabled, unless Control alone is held.
                var snap = mMain.ManualModeDefineSnapToBoundary && Keyboard.Modifiers != ModifierKeys.Control;
                mOp.Accept(x, y, snap);

                UpdateDrawingObject();
            }

            public override void HandleRightClick(int x, int y, VMCell cell)
            {
                if (mIsUpdateRunning)
                {
                    return;
                }

                if (mOp == null)
                {
                    mOp = mMain.mHandler.BeginInteractiveDefineBoundary();
                    mMain.DrawingObject = new VMIdentifyCellsDrawingObject();
                }

                // With a home point set, right click discards the outline by starting a new
                // session; only without one does it add a DefinedBoundaryGrow step on an existing
                // object.
                if (mOp.HasHomePoint)
                {
                    mMain.mHandler.EndInteractive();
                    mOp = mMain.mHandler.BeginInteractiveDefineBoundary();

                    UpdateDrawingObject();

                    return;
                }

                if (mMain.mHandler.IsObjectAt(x, y))
                {
                    mMain.mHandler.EndInteractive();
                    mOp = null;

                    var s = new SegmentationManualStep();
                    s.type = SegmentationManualStepType.DefinedBoundaryGrow;
                    s.pars.Add((ushort)x);
                    s.pars.Add((ushort)y);
                    mMain.Settings.AddManualStep(s);
                }
            }

            /// <summary>
            /// Hovering moves the preview point without adding it to the outline.
            /// </summary>
            public override void HandleMove(int x, int y, VMCell cell)
            {
                if (mIsUpdateRunning)
                {
                    return;
                }

                if (mOp == null)
                {
                    mOp = mMain.mHandler.BeginInteractiveDefineBoundary();
                    mMain.DrawingObject = new VMIdentifyCellsDrawingObject();
                }

                var snap = mMain.ManualModeDefineSnapToBoundary && Keyboard.Modifiers != ModifierKeys.Control;
                mOp.Hover(x, y, snap);

                UpdateDrawingObject();
            }


            /// <summary>
            /// Ends the session and removes the drawing from the view when the mode is left.
            /// </summary>
            protected override void OnDeactivated()
            {
                mMain.mHandler.EndInteractive();
                mOp = null;
                mMain.DrawingObject = null;
            }


            /// <summary>
            /// Copies the operation's state into the DrawingObject the view draws; the outline is
            /// flattened into x, y pairs, so points (3,4) and (5,6) become [3, 4, 5, 6].
            /// </summary>
            private void UpdateDrawingObject()
            {
                mMain.DrawingObject.HasHomePoint = mOp.HasHomePoint;
                mMain.DrawingObject.HomePoint = new Point(mOp.HomePoint.x, mOp.HomePoint.y);
                mMain.DrawingObject.HasDrawPoint = mOp.HasDrawPoint;
                mMain.DrawingObject.DrawPoint = new Point(mOp.DrawPoint.x, mOp.DrawPoint.y);
                mMain.DrawingObject.DrawPointAtHome = mOp.DrawPointAtHome;
                var o = new int[mOp.Outline.Count * 2];
                var i = 0;
                foreach (var p in mOp.Outline)
                {
                    o[i++] = p.x;
                    o[i++] = p.y;
                }

                mMain.DrawingObject.Perimeter = o;

                mMain.DebugView.GrabDebug();
            }
        }
    }
}
