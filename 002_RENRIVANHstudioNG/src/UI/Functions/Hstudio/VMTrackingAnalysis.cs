/*
 * Runs a tracking analysis for the tracking tab and turns its result into view models the UI binds
 * to. UpdateAsync runs the tracking and chemotaxis on a worker thread, then BuildResult rebuilds
 * Frames and TrackedCells and restores the previous selection by model. When the user changes
 * which cells are included in the lineage tree, CellSelection raises an event;
 * HandleIncludedCellsUpdated then stores those states and rebuilds the averaged track and family
 * tree. The correction commands act on the selected frame, tracked cell and clicked cell through
 * mTracking. They are enabled only while no job is busy and the last update was not aborted.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Main;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.UI.Functions.Hstudio.Chemotaxis;
using RENRIVAN.HstudioNG.UI.Functions.Hstudio.Functions.DataAnalysis.Tracking;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// View model of one tracking analysis, the tracking tab's content. After each update it
    /// rebuilds the frames with their cells and the tracked cells from the result, and from the
    /// cells the user includes in the lineage tree the averaged track and the family tree. The
    /// corrections work on the selected frame, tracked cell and cell; those with more choices open
    /// their dialogs. It also offers the Excel export and the chemotaxis of the tracked frames.
    /// </summary>
    public class VMTrackingAnalysis : VMDataAnalysis
    {
        #region Members
        /// <summary>
        /// The same object the base class receives, kept with its concrete type. Settings,
        /// corrections, undo and results all go through it.
        /// </summary>
        private readonly TrackingAnalysis mTracking;
        private VMTrackFrame mSelectedFrame;
        private VMTrackedCell mSelectedTrackedCell;
        private VMCellTracking mSelectedCell;
        /// <summary>
        /// Starts empty so the export check works before the first update. Each successful update
        /// replaces the list.
        /// </summary>
        private List<ChemotaxisData> mChemotaxisData = new List<ChemotaxisData>();
        #endregion

        #region Properties
        public ObservableCollection<VMTrackFrame> Frames { get; } = new ObservableCollection<VMTrackFrame>();
        public ObservableCollection<VMTrackedCell> TrackedCells { get; } = new ObservableCollection<VMTrackedCell>();
        public VMCellSelection CellSelection { get; }
        public VMAveragingTrack AveragingTrack { get; }
        public VMCellFamilyTreeView FamilyTree { get; }
        public UndoManager UndoManager => mTracking.UndoManager;

        public List<ChemotaxisData> ChemotaxisData
        {
            get { return mChemotaxisData; }
            private set { SetProperty(ref mChemotaxisData, value); }
        }

        /// <summary>
        /// Changing it retracks, since the cells the tracking may use change.
        /// </summary>
        public bool IncludeEdgeCells
        {
            get { return mTracking.IncludeEdgeCells; }
            set
            {
                // Only a real change retracks and marks the analysis unsaved. Assigning the
                // current value does nothing, not even a notification.
                if (mTracking.IncludeEdgeCells != value)
                {
                    mTracking.Retrack();
                    mTracking.IncludeEdgeCells = value;
                    mTracking.HasUnsavedChanges = true;
                    NotifyPropertyChanged(nameof(IncludeEdgeCells));
                }
            }
        }

        public double IssueSensitivity
        {
            get { return mTracking.IssueSensitivity; }
            // Forwarded without a comparison or a retrack, and always notified.
            set { mTracking.IssueSensitivity = value; NotifyPropertyChanged(nameof(IssueSensitivity)); }
        }

        public double MotilityThresholdUm
        {
            get { return mTracking.MotilityThresholdUm; }
            set { mTracking.MotilityThresholdUm = value; NotifyPropertyChanged(nameof(MotilityThresholdUm)); }
        }

        public VMTrackFrame SelectedFrame
        {
            get { return mSelectedFrame; }
            set
            {
                // The body runs only when SetProperty reports a change.
                if (SetProperty(ref mSelectedFrame, value))
                {
                    TrackedCells.ForEach(c => c.SetSelectedFrame(value));
                    FamilyTree.SelectedFrame = value;
                    // The clicked cell belonged to the old frame's cells, so it no longer applies.
                    SelectedCell = null;
                }
            }
        }

        /// <summary>
        /// Neighbours of the selected frame in Frames, or null at either end or when nothing is
        /// selected.
        /// </summary>
        public VMTrackFrame PreviousFrame => FrameAt(-1);
        public VMTrackFrame NextFrame => FrameAt(1);

        public VMTrackedCell SelectedTrackedCell
        {
            get { return mSelectedTrackedCell; }
            set
            {
                if (SetProperty(ref mSelectedTrackedCell, value))
                {
                    // At most one tracked cell is flagged as selected; null clears the flag on all
                    // of them.
                    TrackedCells.ForEach(c => c.IsSelected = c == value);
                    // The CellSelection handler set in the constructor writes this value back,
                    // which stops here because SetProperty then sees no change.
                    CellSelection.SelectedTrackedCell = value;
                }
            }
        }

        /// <summary>
        /// The cell of the selected frame the user clicked; a correction's target.
        /// </summary>
        public VMCellTracking SelectedCell
        {
            get { return mSelectedCell; }
            set { SetProperty(ref mSelectedCell, value); }
        }
        #endregion

        #region Construction
        /// <summary>
        /// CellSelection is built on the same TrackedCells collection, so it sees every rebuild
        /// that BuildResult makes.
        /// </summary>
        public VMTrackingAnalysis(TrackingAnalysis analysis, VMTrackMain mainView, IUIServices uiServices)
            : base(analysis, mainView, uiServices)
        {
            mTracking = analysis;
            CellSelection = new VMCellSelection(TrackedCells);
            CellSelection.IncludedCellsUpdated += HandleIncludedCellsUpdated;
            // Mirrors a tracked cell picked in the cell list into this view model's selection.
            CellSelection.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(VMCellSelection.SelectedTrackedCell))
                {
                    SelectedTrackedCell = CellSelection.SelectedTrackedCell;
                }
            };
            AveragingTrack = new VMAveragingTrack(this);
            FamilyTree = new VMCellFamilyTreeView();
        }

        /// <summary>
        /// Detaches the included-cells handler from CellSelection.
        /// </summary>
        public override void Dispose()
        {
            CellSelection.IncludedCellsUpdated -= HandleIncludedCellsUpdated;
        }
        #endregion

        #region Commands
        /// <summary>
        /// Left click selects a cell and its track, right click only the cell (as target for
        /// move, flip and the new tracks). The parameter is [right button, position, cell].
        /// </summary>
        public RelayCommand CellClickCommand => new RelayCommand(p =>
        {
            // Any parameter not shaped as three elements is ignored. A click on a cell that
            // belongs to no track leaves the selected track unchanged.
            if (p is object[] parms && parms.Length == 3)
            {
                SelectedCell = parms[2] as VMCellTracking;
                if (!(bool)parms[0] && SelectedCell?.TrackedCell != null)
                {
                    SelectedTrackedCell = SelectedCell.TrackedCell;
                }
            }
        });

        /// <summary>
        /// Each read of a command property creates a new RelayCommand.
        /// </summary>
        public RelayCommand ExportCommand => new RelayCommand(async p => await ShowExportAsync(),
            p => TrackedCells.Any() && !UpdateAborted && !IsBusy, "Export to Excel™...",
            new BitmapImage(new Uri("pack://application:,,,/Resources/Images/Hstudio/excel-2013-icon.png")), "Exports tracking data to Excel™.");

        /// <summary>
        /// Needs at least two chemotaxis entries before export is enabled.
        /// </summary>
        public RelayCommand ExportChemotaxisCommand => new RelayCommand(async p => await ExportChemotaxisAsync(),
            p => ChemotaxisData.Count > 1 && !IsBusy);

        public RelayCommand RetrackCommand => new RelayCommand(p => mTracking.Retrack(), p => mTracking.CanRetrack && !IsBusy);

        public RelayCommand UndoCommand => new RelayCommand(async p => await UndoAsync(), p => UndoManager.CanUndo && !IsBusy);

        /// <summary>
        /// Starting a new track makes sense only for a clicked cell that is not yet tracked.
        /// </summary>
        public RelayCommand AddTrackCommand => new RelayCommand(async p => await ShowCorrectionAsync(
            new VMAddTrackView(mTracking, PreviousFrame, SelectedFrame, SelectedCell, TrackedCells, Frames)),
            p => CanCorrect && SelectedCell != null && !SelectedCell.IsTracked);

        /// <summary>
        /// Adding to a track needs a previous frame to take the track from.
        /// </summary>
        public RelayCommand AddToTrackCommand => new RelayCommand(async p => await ShowCorrectionAsync(
            new VMAddToTrackView(mTracking, PreviousFrame, SelectedFrame, SelectedCell, TrackedCells, Frames)),
            p => CanCorrect && SelectedCell != null && PreviousFrame != null);

        /// <summary>
        /// Both appending and mitosis look ahead, so they need a frame after the selected one.
        /// </summary>
        public RelayCommand AppendTrackCommand => new RelayCommand(async p => await ShowCorrectionAsync(
            new VMAppendTrackView(mTracking, SelectedFrame, NextFrame, SelectedTrackedCell, TrackedCells)),
            p => CanCorrectTrack && NextFrame != null);

        /// <summary>
        /// Unlike the other dialogs, this one receives the whole view model rather than mTracking.
        /// </summary>
        public RelayCommand MitosisCommand => new RelayCommand(async p => await ShowCorrectionAsync(
            new VMMitosisView(this, SelectedFrame, NextFrame, SelectedTrackedCell, TrackedCells)),
            p => CanCorrectTrack && NextFrame != null);

        /// <summary>
        /// This and the following corrections run directly, without a dialog, on the selected
        /// tracked cell at the selected frame.
        /// </summary>
        public RelayCommand NoDivideCommand => new RelayCommand(p => mTracking.NoDivideTrack(SelectedTrackedCell.Model, SelectedFrame.Model),
            p => CanCorrectTrack);

        public RelayCommand DisappearCommand => new RelayCommand(p => mTracking.DiscontinueTrack(SelectedTrackedCell.Model, SelectedFrame.Model),
            p => CanCorrectTrack);

        /// <summary>
        /// Needs a clicked cell that lies in a different track; that other track's model is passed
        /// along.
        /// </summary>
        public RelayCommand FlipCommand => new RelayCommand(p => mTracking.FlipTrack(SelectedTrackedCell.Model, SelectedFrame.Model, SelectedCell.TrackedCell.Model),
            p => CanCorrectTrack && SelectedCell?.TrackedCell != null && SelectedCell.TrackedCell != SelectedTrackedCell);

        /// <summary>
        /// The clicked cell may be untracked but must not already belong to the selected track.
        /// </summary>
        public RelayCommand MoveCommand => new RelayCommand(p => mTracking.MoveTrack(SelectedTrackedCell.Model, SelectedFrame.Model, SelectedCell.Model),
            p => CanCorrectTrack && SelectedCell != null && SelectedCell.TrackedCell != SelectedTrackedCell);

        public RelayCommand RemoveCommand => new RelayCommand(p => mTracking.DeleteTrack(SelectedTrackedCell.Model, SelectedFrame.Model),
            p => CanCorrectTrack);

        public RelayCommand RemoveFamilyCommand => new RelayCommand(p => mTracking.DeleteTrackFamily(SelectedTrackedCell.Model, SelectedFrame.Model),
            p => CanCorrectTrack);
        #endregion

        #region Methods (protected/private)
        /// <summary>
        /// Corrections need a frame, no running job and a completed last update.
        /// </summary>
        private bool CanCorrect => SelectedFrame != null && !IsBusy && !UpdateAborted;
        private bool CanCorrectTrack => CanCorrect && SelectedTrackedCell != null;

        private VMTrackFrame FrameAt(int offset)
        {
            // Example: with five frames and the last one selected, index 4 plus offset 1 gives 5,
            // which is out of range, so null. With no selection the index is -1, also null.
            int index = SelectedFrame != null ? Frames.IndexOf(SelectedFrame) + offset : -1;
            return index >= 0 && index < Frames.Count ? Frames[index] : null;
        }

        /// <summary>
        /// Updates the tracking on a worker thread behind a progress dialog, with the chemotaxis
        /// of its frames, and then rebuilds the view models from the result.
        /// </summary>
        protected override async Task UpdateAsync()
        {
            // Reset first, so the corrections and export are re-enabled once this update succeeds.
            UpdateAborted = false;
            Job job = new Job("Tracking", true);
            IJobDialogControl dialog = mUIServices.JobDialogs.DialogFor(job, owner: MainView.Main);
            // The dialog stays open until the finally block closes it, on success, cancellation or
            // error.
            dialog.AutoClose = false;
            dialog.Show();
            try
            {
                IsBusy = true;
                // Filled on the worker thread and read only after the await, so it is published
                // only when the whole task succeeds.
                List<ChemotaxisData> chemotaxisData = null;
                job.Task = Task.Run(() =>
                {
                    var progress = new ProgressGenerator(job.ProgressReport);
                    // The tracking update reports into the range up to 90; the step after
                    // chemotaxis completes reports 100.
                    mTracking.Update(job.Cancellation, progress.ObserveTo(90).NewTokenProgress());
                    chemotaxisData = mTracking.GetChemotaxisData();
                    progress.Report(100);
                });
                await job.Task;
                // On cancellation or error the previous chemotaxis data and view models stay as
                // they were.
                ChemotaxisData = chemotaxisData;
                BuildResult();
            }
            catch (OperationCanceledException)
            {
                // Marks the result as unusable, which disables export and corrections.
                UpdateAborted = true;
            }
            catch (Exception ex)
            {
                // Other errors are written to the console and shown to the user; UpdateAborted
                // stays false in this case.
                Console.WriteLine("Unknown exception from tracking: " + ex.ToString());
                mUIServices.MessageBoxes.Show("Error", "An unexpected error was encountered during tracking.", ex.ToString(), MessageIcon.Warning, owner: MainView.Main);
            }
            finally
            {
                dialog.Close();
                IsBusy = false;
            }
        }

        /// <summary>
        /// Rebuilds frames, cells and tracked cells from the last result. The lineage tree keeps
        /// each tracked cell's include state, as stored with the analysis.
        /// </summary>
        private void BuildResult()
        {
            var result = mTracking.TrackingAlgorithm.Result;
            // The view models are recreated below, so the selection is kept by model and matched
            // again at the end.
            var selectedFrame = SelectedFrame?.Model;
            var selectedTrackedCell = SelectedTrackedCell?.Model;

            Frames.Clear();
            foreach (var frame in mTracking.TrackedFrames)
            {
                // TimeIndex is the frame's position in TrackedFrames, counting from 0.
                var vmFrame = new VMTrackFrame(frame) { TimeIndex = Frames.Count };
                SegmentationResult segmentation;
                // A frame without a segmentation keeps the default Cells of VMTrackFrame.
                if (result.Segmentations.TryGetValue(frame, out segmentation) && segmentation != null)
                {
                    vmFrame.Cells = segmentation.Cells.Select(c => new VMCellTracking(c, this)).ToList();
                }
                // Passed time is measured from the first frame; the first frame is measured
                // against itself.
                vmFrame.UpdatePassedTimeProperties(Frames.FirstOrDefault() ?? vmFrame);
                Frames.Add(vmFrame);
            }

            // One view model for each tracked cell in the result, keyed by its model so that
            // parent and child links can be resolved.
            var trackedCells = result.Data.Keys.ToDictionary(t => t, t => new VMTrackedCell(this, t));
            foreach (var pair in trackedCells)
            {
                // Links to cells that are absent from the result are dropped, so a parent may stay
                // null and children may be fewer.
                if (pair.Key.Parent != null && trackedCells.ContainsKey(pair.Key.Parent))
                {
                    pair.Value.Parent = trackedCells[pair.Key.Parent];
                }
                pair.Value.Children.AddRange(pair.Key.Children.Where(c => trackedCells.ContainsKey(c)).Select(c => trackedCells[c]));
                pair.Value.CellEnding = result.Data[pair.Key].CellEnding;
                pair.Value.BuildFramePoints(Frames, result.Data[pair.Key]);
            }

            // Read before the tree is rebuilt, since the rebuild stores the include states again.
            var included = trackedCells.ToDictionary(p => p.Value, p => IsStoredIncluded(p.Key));
            TrackedCells.Clear();
            // Listed by family number, then by name.
            trackedCells.Values.OrderBy(c => c.FamilyNumber).ThenBy(c => c.Name).ForEach(c => TrackedCells.Add(c));
            // The cell list must be rebuilt before the stored include states are applied to it;
            // afterwards the averaged track and family tree are built from them.
            CellSelection.BuildRefreshCellList(true);
            CellSelection.UpdateIncludeFromStored(included);
            HandleIncludedCellsUpdated();

            // Clearing the field makes the setter treat the restored frame as new, so it reaches
            // the rebuilt tracked cells and the family tree.
            mSelectedFrame = null;
            // Falls back to the first frame, or null when there are no frames.
            SelectedFrame = Frames.FirstOrDefault(f => f.Model == selectedFrame) ?? Frames.FirstOrDefault();
            // Becomes null when the previously selected track is not in the new result.
            SelectedTrackedCell = TrackedCells.FirstOrDefault(c => c.Model == selectedTrackedCell);
        }

        /// <summary>
        /// A tracked cell is included unless the analysis stored it as excluded, by the cell or,
        /// after opening a file, by its initial frame and position.
        /// </summary>
        private bool IsStoredIncluded(TrackedCell cell)
        {
            bool included;
            // States stored during this session are keyed by the tracked cell model.
            if (mTracking.TrackedCellInclude.TryGetValue(cell, out included))
            {
                return included;
            }
            // States from a file are matched by initial frame GUID and pixel position truncated to
            // int, so a position of 12.7 matches a stored 12.
            var stored = mTracking.TrackingAlgorithm.StoredCellTracksInfo.FirstOrDefault(i => i.InitialFrameGUID == cell.InitialFrame.GUID
                && i.InitialCellPosX == (int)cell.InitialCell.PositionPxl().X && i.InitialCellPosY == (int)cell.InitialCell.PositionPxl().Y);
            // Cells with no stored state are included.
            return stored?.Included ?? true;
        }

        /// <summary>
        /// Stores the include states with the analysis and rebuilds the averaged track and the
        /// family tree from the included cells.
        /// </summary>
        private void HandleIncludedCellsUpdated()
        {
            // Snapshot of the included cells, used for both the averaged track and the family
            // tree.
            var includedCells = CellSelection.IncludedTrackedCells.ToList();
            // Stored by model, the key that IsStoredIncluded looks up first.
            mTracking.StoreTrackedCellInfo(CellSelection.TrackedCellIncludeDictionary.ToDictionary(p => p.Key.Model, p => p.Value));

            var result = mTracking.TrackingAlgorithm.Result;
            // Before the first update there is no result, so only the include states are stored.
            if (result != null)
            {
                AveragingTrack.BuildFramePoints(Frames, includedCells.Select(c => c.Model), result);
                FamilyTree.TrackingResult = result;
                FamilyTree.Frames = Frames.ToList();
                FamilyTree.TrackedCells = includedCells;
                FamilyTree.Update();
            }
        }

        private async Task ShowCorrectionAsync(VMView correctionView)
        {
            // Completes when the correction window is closed.
            await mUIServices.Windows.Show(correctionView, this);
        }

        private async Task UndoAsync()
        {
            Job job = new Job("Undo", true);
            try
            {
                IsBusy = true;
                // The dialog is shown after the task has started; cancellation ends quietly
                // without a message.
                job.Task = Task.Run(() => mTracking.Undo(job.Cancellation, job.ProgressReport));
                mUIServices.JobDialogs.DialogFor(job, this).Show();
                await job.Task;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Logged and shown; IsBusy is still reset in finally.
                App.LogException(ex);
                mUIServices.MessageBoxes.Show("Undo", "The last correction could not be undone.", ex.ToString(), MessageIcon.Warning, owner: this);
            }
            finally
            {
                IsBusy = false;
            }
        }

        private async Task ShowExportAsync()
        {
            // All cell features except those whose names start with DEBUG.
            var features = Enum.GetValues(typeof(CellFeature)).Cast<CellFeature>().Where(f => !f.ToString().StartsWith("DEBUG"));
            // Area, volume and average thickness are preselected.
            var exportFeatures = new VMCellFeatureSelection(features, new[] { CellFeature.AREAUM2, CellFeature.VOLUMEUM3, CellFeature.THICKNESSAVUM });
            // Only the cells included in the lineage tree are exported.
            var exportView = new VMTrackingExportView(exportFeatures, Name, mTracking.TrackingAlgorithm.Result, Frames.ToList(),
                CellSelection.IncludedTrackedCells.ToList(), null, mUIServices);
            await mUIServices.Windows.Show(exportView, this);
        }

        private async Task ExportChemotaxisAsync()
        {
            // Characters that are invalid in file names are removed, so a name of "A/B" suggests
            // "AB Chemotaxis.xml".
            string name = (Name + " Chemotaxis").RemoveIllegalChars(new string(Path.GetInvalidFileNameChars()), string.Empty);
            string fileName = mUIServices.FileDialogs.ShowSaveDialog("Export chemotaxis", null, name + ".xml", new[] { "Excel XML file|*.xml" }, ".xml", this);
            // A cancelled save dialog exports nothing.
            if (fileName == null)
            {
                return;
            }

            // The list reference is captured before the task starts, so a later update cannot swap
            // it out during the export.
            var data = ChemotaxisData;
            Job job = new Job("Export chemotaxis", true) { Operation = "Saving Excel file..." };
            try
            {
                IsBusy = true;
                job.Task = Task.Run(() => new ChemotaxisExporter().ExportDataToExcelXml(fileName, data, job.Cancellation, job.ProgressReport));
                mUIServices.JobDialogs.DialogFor(job, this).Show();
                await job.Task;
                // Reached only when the export task completed without an exception.
                Console.WriteLine("VMTrackingAnalysis: Chemotaxis exported");
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                App.LogException(ex);
                mUIServices.MessageBoxes.Show("Export chemotaxis", "A problem was encountered during export.", ex.ToString(), MessageIcon.Warning, owner: this);
            }
            finally
            {
                IsBusy = false;
            }
        }
        #endregion
    }
}
