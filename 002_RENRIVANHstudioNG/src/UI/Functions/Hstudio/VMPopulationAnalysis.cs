/*
 * Mirrors a PopulationAnalysis for the view. The constructor subscribes to the model's frame and
 * label list events and runs their handlers once, so Frames and Labels start in step with the
 * model and are then patched by comparison, not rebuilt. UpdateAsync runs the model's update on a
 * background job and then replaces Cells from the model's filtered cells and colors. A region is
 * drawn through RegionUnderConstruction until its Finished event, then added to the model as a
 * label. Exports go through RunExportAsync, whose IsBusy flag disables both export commands while
 * one runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Main;
using RENRIVAN.HstudioNG.Models.Legacy;
using RENRIVAN.HstudioNG.UI.Framework.Legacy;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;

namespace RENRIVAN.HstudioNG.UI.Functions.Hstudio
{
    /// <summary>
    /// View model of one population analysis, the cell morphology tab's content: its frames, the
    /// filtered cells in their frame or label colors for the scatter and histogram plots, the
    /// gating regions drawn on the scatter plot as labels, labels shown from other analyses, and
    /// the exports to Excel and ICE.
    /// </summary>
    public class VMPopulationAnalysis : VMDataAnalysis
    {
        #region Members
        /// <summary>
        /// The same object the base class receives, kept here with its PopulationAnalysis type.
        /// </summary>
        private readonly PopulationAnalysis mPopulation;
        /// <summary>
        /// Replaced only by UpdateAsync; it starts empty, which keeps both export commands disabled
        /// until an update succeeds.
        /// </summary>
        private List<VMCell> mCells = new List<VMCell>();
        private VMCellFeature mXFeature;
        private VMCellFeature mYFeature;
        private VMCellFeature mHistogramFeature;
        /// <summary>
        /// Non-null only while a region is being drawn; it disables DefineRegionCommand until
        /// HandleRegionFinished clears it.
        /// </summary>
        private VMFeatureRegionUnderConstruction mRegionUnderConstruction;
        #endregion

        #region Properties
        public ObservableCollection<VMDataAnalysisFrame> Frames { get; } = new ObservableCollection<VMDataAnalysisFrame>();
        public ObservableCollection<VMLabel> Labels { get; } = new ObservableCollection<VMLabel>();
        /// <summary>
        /// Computed anew on each read, so it is notified by hand after updates and label changes.
        /// </summary>
        public IEnumerable<VMFeatureRegionLabel> RegionLabels => Labels.OfType<VMFeatureRegionLabel>().Where(l => l.Enabled);
        public List<VMCellFeature> Features { get; }
        /// <summary>
        /// Has its own VMCellFeature objects, so checking a feature for export does not change the
        /// plot choices.
        /// </summary>
        public VMCellFeatureSelection ExportFeatures { get; }
        public VMAnalysisSelection AnalysisSelection { get; } = new VMAnalysisSelection();

        public List<VMCell> Cells
        {
            get { return mCells; }
            private set { SetProperty(ref mCells, value); }
        }

        public VMCellFeature XFeature
        {
            get { return mXFeature; }
            set { SetProperty(ref mXFeature, value); }
        }

        public VMCellFeature YFeature
        {
            get { return mYFeature; }
            set { SetProperty(ref mYFeature, value); }
        }

        public VMCellFeature HistogramFeature
        {
            get { return mHistogramFeature; }
            set { SetProperty(ref mHistogramFeature, value); }
        }

        public VMFeatureRegionUnderConstruction RegionUnderConstruction
        {
            get { return mRegionUnderConstruction; }
            private set { SetProperty(ref mRegionUnderConstruction, value); }
        }

        /// <summary>
        /// The color that frames added from now on get.
        /// </summary>
        public Color DefaultFrameColor
        {
            get { return mPopulation.DefaultFrameColor; }
            set
            {
                mPopulation.DefaultFrameColor = value;
                NotifyPropertyChanged(nameof(DefaultFrameColor));
            }
        }

        public bool FilterEdgeCellsEnabled
        {
            get { return mPopulation.FilterEdgeCellsEnabled; }
            set
            {
                mPopulation.FilterEdgeCellsEnabled = value;
                NotifyPropertyChanged(nameof(FilterEdgeCellsEnabled));
            }
        }

        /// <summary>
        /// Reads the model directly, so bindings see a new count only through the notice sent after
        /// an update.
        /// </summary>
        public int NbrOfCells => mPopulation.FilteredCells.Count;
        #endregion

        #region Construction
        public VMPopulationAnalysis(PopulationAnalysis analysis, VMAnalyzeMain mainView, IUIServices uiServices)
            : base(analysis, mainView, uiServices)
        {
            mPopulation = analysis;
            // Every CellFeature value, in enum order, except those whose names start with DEBUG.
            var features = Enum.GetValues(typeof(CellFeature)).Cast<CellFeature>().Where(f => !f.ToString().StartsWith("DEBUG")).ToList();
            Features = features.Select(f => new VMCellFeature(f)).ToList();
            // The fields are set directly, so no change notice is raised during construction.
            mXFeature = Features.First(f => f.Feature == CellFeature.AREAUM2);
            mYFeature = Features.First(f => f.Feature == CellFeature.VOLUMEUM3);
            mHistogramFeature = Features.First(f => f.Feature == CellFeature.THICKNESSAVUM);
            ExportFeatures = new VMCellFeatureSelection(features, new[] { CellFeature.AREAUM2, CellFeature.VOLUMEUM3, CellFeature.THICKNESSAVUM });

            // The handlers run once right after subscribing to fill Frames, Labels and the
            // analysis list from the current state.
            mPopulation.SourceFramesListChanged += HandleSourceFramesListChanged;
            mPopulation.LabelsListChanged += HandleLabelsListChanged;
            AnalysisSelection.SelectionChanged += HandleAnalysisSelectionChanged;
            HandleSourceFramesListChanged(false);
            HandleLabelsListChanged();
            HandleAnalysisListUpdated();
        }

        /// <summary>
        /// Unsubscribes so the model and the selection stop referring to this view model, then
        /// disposes each frame and label view model.
        /// </summary>
        public override void Dispose()
        {
            mPopulation.SourceFramesListChanged -= HandleSourceFramesListChanged;
            mPopulation.LabelsListChanged -= HandleLabelsListChanged;
            AnalysisSelection.SelectionChanged -= HandleAnalysisSelectionChanged;
            Labels.ForEach(l => l.Dispose());
            Frames.ForEach(f => f.Dispose());
        }
        #endregion

        #region Commands
        /// <summary>
        /// Starts drawing a gating region on the scatter plot; the parameter names the shape. The
        /// finished region becomes a new label.
        /// </summary>
        public RelayCommand DefineRegionCommand => new RelayCommand(p =>
        {
            VMFeatureRegionUnderConstruction.FeatureRegionConstructionShape shape;
            // A missing or unknown parameter falls back to an arbitrary shape.
            if (!Enum.TryParse(p as string, out shape))
            {
                shape = VMFeatureRegionUnderConstruction.FeatureRegionConstructionShape.Arbitrary;
            }
            // The region takes the axes current at this moment and the next color of the label
            // cycle.
            var region = new VMFeatureRegionUnderConstruction { Shape = shape, XFeature = XFeature, YFeature = YFeature, Color = NextLabelColor() };
            // The lambda captures this region so the handler can give the new label its color.
            region.Finished += f => HandleRegionFinished(region, f);
            RegionUnderConstruction = region;
        }, p => XFeature != null && YFeature != null && RegionUnderConstruction == null);

        /// <summary>
        /// A copy of another analysis's label (CopyOf set) cannot be removed here; copies follow
        /// the analysis selection instead.
        /// </summary>
        public RelayCommand RemoveLabelCommand => new RelayCommand(p => mPopulation.RemoveLabel((p as VMLabel).Model), p => (p as VMLabel)?.Model.CopyOf == null);

        /// <summary>
        /// Removes only this analysis's own labels and is disabled when it has none.
        /// </summary>
        public RelayCommand RemoveAllLabelsCommand => new RelayCommand(p => mPopulation.RemoveLabels(mPopulation.Labels.Where(l => l.CopyOf == null).ToList()),
            p => mPopulation.Labels.Any(l => l.CopyOf == null));

        /// <summary>
        /// Enabled only when there are cells, the last update was not canceled and nothing is
        /// running.
        /// </summary>
        public RelayCommand ExportExcelCommand => new RelayCommand(async p => await ExportExcelAsync(),
            p => Cells.Any() && !UpdateAborted && !IsBusy, "Export to Excel™...",
            new BitmapImage(new Uri("pack://application:,,,/Resources/Images/Hstudio/excel-2013-icon.png")), "Exports the cell morphology to Excel™.");

        public RelayCommand ExportIceCommand => new RelayCommand(async p => await ExportIceAsync(),
            p => Cells.Any() && !UpdateAborted && !IsBusy, "Export to ICE...", (ImageSource)null, "Exports the cells and their features for ICE.");
        #endregion

        #region Methods (public)
        /// <summary>
        /// The other population analyses are offered for showing their labels in this one.
        /// </summary>
        public void HandleAnalysisListUpdated()
        {
            // Excludes this analysis and any analysis that is not a population analysis.
            AnalysisSelection.Update(MainView.Analyses.Where(a => a != this && a is VMPopulationAnalysis).ToList());
        }
        #endregion

        #region Methods (protected/private)
        protected override async Task UpdateAsync()
        {
            // Cleared first, so a successful run enables the exports again.
            UpdateAborted = false;
            Job job = new Job("Analyzing", true);
            IJobDialogControl dialog = mUIServices.JobDialogs.DialogFor(job, owner: MainView.Main);
            // The dialog stays open until the finally block closes it, whether the update
            // succeeds, is canceled or fails.
            dialog.AutoClose = false;
            dialog.Show();
            try
            {
                IsBusy = true;
                // The model's update runs on the thread pool; the lines after the await run back
                // in the caller's context, where the collections are bound.
                job.Task = Task.Run(() =>
                {
                    var progress = new ProgressGenerator(job.ProgressReport);
                    mPopulation.Update(job.Cancellation, progress.ObserveTo(100).NewTokenProgress());
                });
                await job.Task;
                // Cells is replaced as a whole, so one change notice refreshes the plots.
                Cells = mPopulation.FilteredCells.Select(c => new VMCell(c) { Color = mPopulation.CellColors[c] }).ToList();
                NotifyPropertyChanged(nameof(NbrOfCells));
                NotifyPropertyChanged(nameof(RegionLabels));
            }
            catch (OperationCanceledException)
            {
                // Cells keeps its previous list, but the exports stay disabled until the next
                // update.
                UpdateAborted = true;
            }
            catch (Exception ex)
            {
                // Any other error is written to the console and shown; Cells keeps its previous
                // list.
                Console.WriteLine("Unknown exception from analysis: " + ex.ToString());
                mUIServices.MessageBoxes.Show("Error", "An unexpected error was encountered during analysis.", ex.ToString(), MessageIcon.Warning, owner: MainView.Main);
            }
            finally
            {
                dialog.Close();
                IsBusy = false;
            }
        }

        /// <summary>
        /// Removes and disposes the view models whose frame left the model's list, then adds one
        /// for each new source frame; existing ones keep their state.
        /// </summary>
        private void HandleSourceFramesListChanged(bool removed)
        {
            // The list is copied first because Frames is changed inside the loop.
            foreach (var frame in Frames.Where(f => !mPopulation.SourceFrames.Contains(f.AnalysisFrame)).ToList())
            {
                frame.Dispose();
                Frames.Remove(frame);
            }
            foreach (var frame in mPopulation.SourceFrames.Where(f => !Frames.Any(vm => vm.AnalysisFrame == f)))
            {
                Frames.Add(new VMDataAnalysisFrame(frame));
            }
        }

        private void HandleLabelsListChanged()
        {
            // Same patching as for frames: labels gone from the model are disposed and removed,
            // new ones get a view model.
            foreach (var label in Labels.Where(l => !mPopulation.Labels.Contains(l.Model)).ToList())
            {
                label.Dispose();
                Labels.Remove(label);
            }
            foreach (var label in mPopulation.Labels.Where(l => !Labels.Any(vm => vm.Model == l)))
            {
                // Region labels get their own view model type so that RegionLabels finds them.
                var vmLabel = label is FeatureRegionLabel ? new VMFeatureRegionLabel(label as FeatureRegionLabel) : new VMLabel(label);
                // Copies from other analyses are read-only here.
                vmLabel.IsEditable = label.CopyOf == null;
                Labels.Add(vmLabel);
            }
            NotifyPropertyChanged(nameof(RegionLabels));
        }

        private void HandleRegionFinished(VMFeatureRegionUnderConstruction construction, FeatureRegion region)
        {
            // Cleared in every case, so a new region can be started even after a canceled or
            // invalid one.
            RegionUnderConstruction = null;
            if (region != null && region.IsValid())
            {
                // Only own labels are counted: with two own labels and any number of copies, the
                // new one is named Region 3.
                int number = mPopulation.Labels.Count(l => l.CopyOf == null) + 1;
                mPopulation.AddLabel(new FeatureRegionLabel(region) { Name = "Region " + number, RegionNr = number, Color = construction.Color, Enabled = true });
            }
        }

        /// <summary>
        /// The labels of the selected other analyses are shown here as copies; those of analyses
        /// no longer selected go.
        /// </summary>
        private void HandleAnalysisSelectionChanged()
        {
            var sources = AnalysisSelection.GetSelectedObjects().Select(a => a.Model).OfType<PopulationAnalysis>().ToList();
            // Copies whose source analysis is no longer selected are removed.
            mPopulation.RemoveLabels(mPopulation.Labels.Where(l => l.CopyOf != null && !sources.Contains(l.CopyOf.BelongingTo)).ToList());
            // Only a source's own labels are copied, not its copies, and a label already copied
            // here is skipped; CopyOf links each copy to its original so the removal above can
            // find its analysis.
            var copies = sources.SelectMany(s => s.Labels.Where(l => l.CopyOf == null))
                .Where(l => !mPopulation.Labels.Any(c => c.CopyOf == l))
                .Select(l => { var copy = (Label)l.Clone(); copy.CopyOf = l; return copy; })
                .ToList();
            // AddLabels is skipped when nothing is new.
            if (copies.Any())
            {
                mPopulation.AddLabels(copies);
            }
        }

        private Color NextLabelColor()
        {
            Color[] colors = { Colors.Red, Colors.Green, Colors.Orange, Colors.Magenta, Colors.Cyan, Colors.Yellow };
            // The index counts every label, copies included: with 7 labels, 7 % 6 = 1 gives green.
            return colors[mPopulation.Labels.Count() % colors.Length];
        }

        private async Task ExportExcelAsync()
        {
            var dialog = new SaveExcelXLSXDialog(mUIServices.FileDialogs);
            // The default name is the analysis name plus " Morphology" with characters invalid in
            // file names removed; a null result means the dialog was canceled.
            string fileName = dialog.Show((Name + " Morphology").RemoveIllegalChars(new string(Path.GetInvalidFileNameChars()), string.Empty), this);
            if (fileName != null)
            {
                // The morphology export gets all frames, the enabled labels, the filtered cells
                // and only the features checked for export.
                var exporter = new CellMorphologyExporter(Name, Frames.ToList(), mPopulation.EnabledLabels, mPopulation.FilteredCells, !FilterEdgeCellsEnabled, ExportFeatures.SelectedFeatures().ToList());
                await RunExportAsync("Export cell morphology", (cancel, progress) => exporter.Export(fileName, cancel, progress));
            }
        }

        private async Task ExportIceAsync()
        {
            string directory = mUIServices.FolderDialogs.ShowDialog("Export to ICE", null, this);
            if (directory != null)
            {
                // The ICE export gets only the frames marked Included.
                var exporter = new IceExporter(Frames.Where(f => f.Included).Select(f => f.Model).ToList(), mPopulation.FilteredCells, ExportFeatures.SelectedFeatures());
                await RunExportAsync("Export to ICE", (cancel, progress) =>
                {
                    string message = null;
                    // The output is a path inside the chosen folder, named after the analysis or
                    // "Analysis" when it has no name.
                    exporter.Export(Path.Combine(directory, (Name ?? "Analysis").RemoveIllegalChars(new string(Path.GetInvalidFileNameChars()), string.Empty)), ref message, cancel, progress);
                });
            }
        }

        /// <summary>
        /// Runs the export on the thread pool while the job dialog shows progress; a cancellation
        /// ends it silently, any other error is logged and shown, and IsBusy is reset in every
        /// case.
        /// </summary>
        private async Task RunExportAsync(string title, Action<System.Threading.CancellationToken, IProgress<ProgressToken>> export)
        {
            Job job = new Job(title, true) { Operation = "Exporting..." };
            try
            {
                IsBusy = true;
                job.Task = Task.Run(() => export(job.Cancellation, job.ProgressReport));
                mUIServices.JobDialogs.DialogFor(job, this).Show();
                await job.Task;
                Console.WriteLine("VMPopulationAnalysis: " + title + " finished");
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                App.LogException(ex);
                mUIServices.MessageBoxes.Show(title, "A problem was encountered during export.", ex.ToString(), MessageIcon.Warning, owner: this);
            }
            finally
            {
                IsBusy = false;
            }
        }
        #endregion
    }
}
