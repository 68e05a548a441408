/*
 * Drives the set-up and run page shared by the assay types. The user picks a vessel, assigns
 * treatments or conditions and doses, sets capture positions by sampling or from the live stage
 * position, and picks a database, while ValidationMessage reports the first thing still missing.
 * Choosing a vessel rebuilds the treatment and condition editors and refreshes the position list.
 * Start saves the experiment, generates positions if none exist, schedules the capture and runs
 * the assay with progress until it ends, fails or is cancelled through StopCommand. The
 * constructor flags fix which parts are active.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;
using RENRIVAN.Capture.Feed;
using RENRIVAN.Capture.Instrument;
using RENRIVAN.Common;
using RENRIVAN.HstudioNG.Main;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.HstudioNG.Models.Experiments.Sampling;
using RENRIVAN.HstudioNG.Services;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.UIBase;
using RENRIVAN.WPFElements;
using VesselConfigurationWell = RENRIVAN.Capture.Vessel.VesselConfiguration.Well;
using VesselRegistry = RENRIVAN.HstudioNG.Models.Vessel.Vessels;

namespace RENRIVAN.HstudioNG.UI.Functions.Experiments
{
    /// <summary>
    /// The set-up and run page of an assay: vessel, treatments or conditions and doses, capture
    /// positions, time plan and target database, then the run with its progress. The flags choose
    /// which parts the assay type offers.
    /// </summary>
    public class VMStandardAssayWorkflow : VMViewPage, IDisposable
    {
        private readonly VMAssay mAssay;
        private readonly IUIServices mUIServices;
        private readonly IStoredColorsets mColorsets;
        /// <summary>
        /// Rebuilt by CreateSetups whenever the vessel changes; null while no vessel is selected or
        /// when this part is turned off.
        /// </summary>
        private VMTreatmentSetup mTreatmentSetup;
        private VMConditionsDosesSetup mConditionsSetup;
        /// <summary>
        /// View models for the current pattern entries, replaced as a whole list by
        /// UpdatePositions.
        /// </summary>
        private List<VMFramePosition> mPositions = new List<VMFramePosition>();
        private ImageSource mLiveImage;
        private bool mIsRunning;
        private int mProgress;
        private string mOperation;
        /// <summary>
        /// Exists only while a run is in progress; StopCommand and Dispose cancel through it.
        /// </summary>
        private CancellationTokenSource mRunCancellation;

        public bool UseTreatments { get; }
        public bool IsTimelapse { get; }
        public bool IsEndPoint { get; }
        public bool AllowFluorescence { get; }
        public bool AllowPositionsPerWell { get; }
        public bool UseConditionsAndDoses { get; }
        public bool UseFlsAutoFocus { get; }
        public bool UseHolographicCapture { get; }
        public bool AllowManualPositions { get; }
        public bool RequireFluorescence { get; }

        /// <summary>
        /// The fewest batches (timepoints) the time plan must give.
        /// </summary>
        public int MinBatches { get; set; }

        public VMExperiment Experiment => mAssay.Experiment;
        public VMPatternTakeSetup TakeSetup => Experiment.TakeSetup as VMPatternTakeSetup;

        public List<VMVesselConfiguration> Vessels { get; }

        public VMVesselConfiguration SelectedVessel
        {
            get { return Experiment.Vessel; }
            set
            {
                if (value != Experiment.Vessel)
                {
                    // The vessel is stored before CreateSetups and UpdatePositions run, because
                    // both read SelectedVessel, which returns the experiment's vessel.
                    Experiment.Vessel = value;
                    CreateSetups();
                    UpdatePositions();
                    NotifyPropertyChanged();
                    NotifyPropertyChanged(nameof(ValidationMessage));
                }
            }
        }

        public VMTreatmentSetup TreatmentSetup
        {
            get { return mTreatmentSetup; }
            private set { SetProperty(ref mTreatmentSetup, value); }
        }

        public VMConditionsDosesSetup ConditionsSetup
        {
            get { return mConditionsSetup; }
            private set { SetProperty(ref mConditionsSetup, value); }
        }

        public List<VMFramePosition> Positions
        {
            get { return mPositions; }
            private set { SetProperty(ref mPositions, value); }
        }

        /// <summary>
        /// The live image, shown for choosing positions by hand.
        /// </summary>
        public VMImageFeed Feed { get; }

        public ImageSource LiveImage
        {
            get { return mLiveImage; }
            private set { SetProperty(ref mLiveImage, value); }
        }

        public string DatabaseName => mAssay.Assay.TargetDatabase?.Name;

        public bool IsRunning
        {
            get { return mIsRunning; }
            // SetProperty reports whether the value changed, so IsEditable is announced only on a
            // real change.
            private set { if (SetProperty(ref mIsRunning, value)) NotifyPropertyChanged(nameof(IsEditable)); }
        }

        public bool IsEditable => !IsRunning;

        public int Progress
        {
            get { return mProgress; }
            private set { SetProperty(ref mProgress, value); }
        }

        public string Operation
        {
            get { return mOperation; }
            private set { SetProperty(ref mOperation, value); }
        }

        /// <summary>
        /// Why the assay cannot start yet, or null when it can.
        /// </summary>
        public string ValidationMessage
        {
            get
            {
                // The checks run in this order and only the first failing one is reported, so the
                // user sees one problem at a time, starting with vessel and database.
                if (SelectedVessel == null) return "Select a vessel.";
                if (mAssay.Assay.TargetDatabase == null) return "Select a database.";
                // A treatment counts only when it has at least one well; a missing treatment list
                // counts as having none.
                if (UseTreatments && !(Experiment.TreatmentList?.Treatments.Any(t => t.WellIDs.Any()) ?? false)) return "Add at least one treatment with wells.";
                if (UseConditionsAndDoses)
                {
                    if (!Experiment.HasConditions) return "Add at least one condition with doses.";
                    try
                    {
                        // Validate throws InvalidOperationException for an inconsistent layout,
                        // and its message becomes the validation text.
                        Experiment.ConditionsAndDoses.ToModel().Validate();
                    }
                    catch (InvalidOperationException e)
                    {
                        return e.Message + ".";
                    }
                }
                // Positions count as present when the pattern has any, or when they can be
                // generated at run time, which needs a positive count per well and at least one
                // sampled well.
                if (!TakeSetup.Pattern.Any() && (TakeSetup.NumCapturePositionsPerWell == 0 || !GetSampledWells().Any())) return "Add capture positions.";
                // An interval is needed only for a time-lapse with a positive duration; a zero
                // duration means a single capture.
                if (IsTimelapse && TakeSetup.Duration > TimeSpan.Zero && TakeSetup.Interval <= TimeSpan.Zero) return "Set an interval.";
                // For motility MinBatches is 2, so a time plan that gives one timepoint is
                // refused.
                if (TakeSetup.NumberOfBatches < MinBatches) return "The time plan must give at least " + MinBatches + " timepoints.";
                if (RequireFluorescence && !mAssay.Instrument.HasFluorescenceModule) return "The instrument has no fluorescence module.";
                // With fluorescence required, FlsAFrequency and FlsBFrequency cannot both be zero.
                if (RequireFluorescence && TakeSetup.FlsAFrequency == 0 && TakeSetup.FlsBFrequency == 0) return "Set a fluorescence capture frequency.";
                return null;
            }
        }

        /// <summary>
        /// Each command is created anew on every read, and their can-execute checks lock editing
        /// while a run is going.
        /// </summary>
        public ICommand GeneratePositionsCommand => new RelayCommand(p => GeneratePositions(), p => IsEditable && SelectedVessel != null && TakeSetup.NumCapturePositionsPerWell > 0);
        public ICommand AddCurrentPositionCommand => new RelayCommand(p => AddCurrentPosition(), p => IsEditable && SelectedVessel != null && AllowManualPositions);
        public ICommand ClearPositionsCommand => new RelayCommand(p => { TakeSetup.Pattern.Clear(); UpdatePositions(); }, p => IsEditable && TakeSetup.Pattern.Any());
        public ICommand ChangeDatabaseCommand => new RelayCommand(async p => await ChangeDatabaseAsync(), p => IsEditable);
        /// <summary>
        /// Start is enabled only when ValidationMessage is null, that is, when every check above
        /// passes.
        /// </summary>
        public ICommand StartCommand => new RelayCommand(async p => await RunAsync(), p => IsEditable && ValidationMessage == null);
        public ICommand StopCommand => new RelayCommand(p => mRunCancellation?.Cancel(), p => IsRunning);

        public VMStandardAssayWorkflow(VMAssay assay, IUIServices uiServices, IStoredColorsets colorsets,
            bool useTreatments, bool isTimelapse, bool isEndPoint, bool allowFluorescence, bool allowPositionsPerWell,
            bool useConditionsAndDoses, bool useFlsAutoFocus, bool useHolographicCapture, bool allowManualPositions, bool requireFluorescence)
        {
            mAssay = assay;
            mUIServices = uiServices;
            mColorsets = colorsets;
            UseTreatments = useTreatments;
            IsTimelapse = isTimelapse;
            IsEndPoint = isEndPoint;
            AllowFluorescence = allowFluorescence;
            AllowPositionsPerWell = allowPositionsPerWell;
            UseConditionsAndDoses = useConditionsAndDoses;
            UseFlsAutoFocus = useFlsAutoFocus;
            UseHolographicCapture = useHolographicCapture;
            AllowManualPositions = allowManualPositions;
            RequireFluorescence = requireFluorescence;
            ViewTitle = assay.ViewTitle;

            // These flags are written into the take setup at construction and override whatever
            // the experiment held.
            TakeSetup.FlsAutoFocus = useFlsAutoFocus;
            TakeSetup.HolographicCapture = useHolographicCapture;
            if (isEndPoint)
            {
                // An end-point assay is set to capture immediately, regardless of its duration.
                TakeSetup.InstantCapture = true;
            }

            // Each vessel is shown as the experiment's own when it is the experiment's vessel.
            Vessels = VesselRegistry.Instance.Configurations.Where(c => !c.Internal)
                .Select(c => c.GUID == Experiment.Vessel?.Model.GUID ? Experiment.Vessel : new VMVesselConfiguration(c)).ToList();

            // The application default is filled in only when no target database is set, so a
            // database already chosen is kept.
            if (mAssay.Assay.TargetDatabase == null)
            {
                mAssay.Assay.TargetDatabase = mAssay.Application.Databases.Default;
            }

            if (allowManualPositions)
            {
                // The live feed runs only when positions may be taken by hand; its start is not
                // awaited, and frames arrive through HandleFrameReady.
                Feed = new VMImageFeed(assay.Instrument.Model);
                Feed.FrameReady += HandleFrameReady;
                _ = Feed.StartStopFeedAsync(true);
            }

            // Any change to the take setup or the experiment re-announces ValidationMessage, so
            // the hint and Start's enabled state follow the edits.
            TakeSetup.PropertyChanged += (s, e) => NotifyPropertyChanged(nameof(ValidationMessage));
            Experiment.PropertyChanged += (s, e) => NotifyPropertyChanged(nameof(ValidationMessage));
            // The editors and positions are built last, after the flags, vessel list and database
            // are set, because CreateSetups reads the flags and the vessel.
            CreateSetups();
            UpdatePositions();
        }

        public void Dispose()
        {
            // Cancels a run still in progress before the condition editor and the feed are
            // released; the feed handler is removed before the feed is disposed.
            mRunCancellation?.Cancel();
            ConditionsSetup?.Dispose();
            if (Feed != null)
            {
                Feed.FrameReady -= HandleFrameReady;
                Feed.Dispose();
            }
        }

        private void CreateSetups()
        {
            // The old condition editor is disposed before it is replaced, and both editors are
            // cleared first, so none stays bound to the previous vessel.
            ConditionsSetup?.Dispose();
            ConditionsSetup = null;
            TreatmentSetup = null;
            if (SelectedVessel == null)
            {
                return;
            }
            // A missing treatment list or conditions object is created on demand, so each editor
            // gets a non-null model.
            if (UseTreatments)
            {
                if (Experiment.TreatmentList == null)
                {
                    Experiment.CreateTreatmentList();
                }
                TreatmentSetup = new VMTreatmentSetup(Experiment.TreatmentList, SelectedVessel, mUIServices, true, false);
                TreatmentSetup.SetupChanged += () => NotifyPropertyChanged(nameof(ValidationMessage));
            }
            if (UseConditionsAndDoses)
            {
                if (Experiment.ConditionsAndDoses == null)
                {
                    Experiment.CreateConditionAndDoses();
                }
                ConditionsSetup = new VMConditionsDosesSetup(Experiment.ConditionsAndDoses, SelectedVessel, mUIServices);
                ConditionsSetup.PropertyChanged += (s, e) => NotifyPropertyChanged(nameof(ValidationMessage));
            }
        }

        /// <summary>
        /// The wells positions are sampled in: those of the treatments or of the controls and
        /// doses, or all wells when none are assigned.
        /// </summary>
        private List<VesselConfigurationWell> GetSampledWells()
        {
            // IDs are gathered from treatments and from both controls and conditions; duplicates
            // do no harm because the IDs are only used as a filter.
            var ids = new List<int>();
            if (UseTreatments && Experiment.TreatmentList != null)
            {
                ids.AddRange(Experiment.TreatmentList.Treatments.SelectMany(t => t.WellIDs));
            }
            if (UseConditionsAndDoses && Experiment.ConditionsAndDoses != null)
            {
                ids.AddRange(Experiment.ConditionsAndDoses.Controls.SelectMany(c => c.Wells).Select(w => w.ID));
                ids.AddRange(Experiment.ConditionsAndDoses.Conditions.SelectMany(c => c.Wells).Select(w => w.ID));
            }
            var wells = SelectedVessel?.Model.GetAllWells().ToList() ?? new List<VesselConfigurationWell>();
            // Example: treatments on wells 3 and 5 give just those two wells; with nothing
            // assigned every well of the vessel is sampled; with no vessel the list is empty.
            return ids.Any() ? wells.Where(w => ids.Contains(w.ID)).ToList() : wells;
        }

        private void GeneratePositions()
        {
            // The frame size is the pixel count times the pixel size, divided by the magnification
            // and by 1000; for example, 2000 pixels of 3.45 at magnification 20 give
            // 2000·3.45/20/1000 = 0.345.
            var camera = mAssay.Instrument.Model.GetCamera();
            // The magnification is held at 1 or more, so a zero or fractional value neither
            // divides by zero nor enlarges the frame.
            double magnification = Math.Max(mAssay.Instrument.Model.GetHolographicChannel().LensMagnification, 1);
            double frameWidth = camera.ImageWidth * camera.PixelSizeUm / magnification / 1000;
            double frameHeight = camera.ImageHeight * camera.PixelSizeUm / magnification / 1000;

            var regions = new List<(int, CaptureRegionProperties)>();
            var centers = new Dictionary<int, System.Windows.Point>();
            foreach (var well in GetSampledWells())
            {
                // Each region takes the well's active-area bounds, and it is round when the well
                // outline is an ellipse and rectangular otherwise.
                var bounds = well.ActiveArea.Bounds;
                centers[well.ID] = new System.Windows.Point(bounds.X + bounds.Width / 2, bounds.Y + bounds.Height / 2);
                regions.Add((well.ID, new CaptureRegionProperties
                {
                    Shape = well.Description.Outline is EllipseGeometry ? ActiveAreaShape.ACTIVESHAPE_ROUND : ActiveAreaShape.ACTIVESHAPE_RECTANGULAR,
                    Width = bounds.Width,
                    Height = bounds.Height,
                    FrameWidth = frameWidth,
                    FrameHeight = frameHeight
                }));
            }
            // The generated pattern is read back right after this call and rewritten with shifted
            // offsets.
            TakeSetup.Model.GeneratePattern(regions, new RandomSampling());

            // The sampled points are relative to the active area's centre; the pattern keeps
            // offsets from the well centre.
            var pattern = TakeSetup.Pattern.ToList();
            TakeSetup.Pattern.Clear();
            foreach (var p in pattern)
            {
                // The lookup requires each position's well to be one of the sampled wells; for
                // example, offset (0.2, -0.1) in a well centred at (9, 4.5) is stored as (9.2,
                // 4.4).
                var center = centers[p.WellID];
                TakeSetup.Pattern.Add(new FramePosition(p.ID, p.WellID, p.NumberInWell, p.OffsetX + center.X, p.OffsetY + center.Y));
            }
            UpdatePositions();
        }

        /// <summary>
        /// Adds where the stage stands now, when that is inside a well's active area.
        /// </summary>
        private void AddCurrentPosition()
        {
            var instrument = mAssay.Instrument.Model;
            // Maps stage coordinates into the vessel configuration, using the hardware's
            // stage-to-body position.
            var translation = new StageVesselTranslation(instrument.GetStage(), SelectedVessel.Model, instrument.HardwareM4.StageToBodyPosition.Position);
            Point3D vesselPosition = translation.StageToVesselConfig(instrument.GetStage().CurrentPosition);
            var wellPosition = translation.ActiveWellPos(vesselPosition);
            // A null result means the point lies outside every well's active area; nothing is
            // added then.
            if (wellPosition == null)
            {
                mUIServices.MessageBoxes.Show("Add position", "The stage is not over a well of the vessel.", null, MessageIcon.Warning, this);
                return;
            }
            // Only the X and Y offsets are passed; the Z of the stage position is not used.
            TakeSetup.Model.AddPosition(wellPosition.Well.ID, wellPosition.Offset.X, wellPosition.Offset.Y);
            UpdatePositions();
        }

        private void UpdatePositions()
        {
            foreach (var p in TakeSetup.Pattern)
            {
                // Every pattern entry, including entries added through the model, is tied to the
                // assay's model experiment before the view models are built.
                p.Experiment = mAssay.Assay.Experiment;
            }
            // A new list is assigned each time, so SetProperty sees a different reference and the
            // view refreshes.
            Positions = TakeSetup.Pattern.Select(p => new VMFramePosition(p)).ToList();
            TakeSetup.NotifyPatternChanged();
            NotifyPropertyChanged(nameof(ValidationMessage));
        }

        private async Task ChangeDatabaseAsync()
        {
            var vm = new VMChangeDatabase(mAssay.Application.Databases, mAssay.Assay.TargetDatabase);
            // Waits for the dialog to close; cancelling, or closing without a selection, leaves
            // the database unchanged.
            await mUIServices.Windows.Show(vm, this);
            if (vm.IsConfirmed && vm.SelectedDatabase != null)
            {
                mAssay.Assay.TargetDatabase = vm.SelectedDatabase;
                NotifyPropertyChanged(nameof(DatabaseName));
                NotifyPropertyChanged(nameof(ValidationMessage));
            }
        }

        /// <summary>
        /// Stores the setup in the experiment, creates the positions if none are set, schedules
        /// the capture and runs the assay until it ends or is stopped.
        /// </summary>
        private async Task RunAsync()
        {
            // With no positions set, they are generated first; ValidationMessage lets Start run
            // only when generation has a count per well and wells to sample.
            if (!TakeSetup.Pattern.Any())
            {
                GeneratePositions();
            }
            // Writes the edited state into the model before scheduling and running.
            Experiment.SaveToModel();

            mRunCancellation = new CancellationTokenSource();
            IsRunning = true;
            // Progress<T> runs the callback on the synchronization context it was created on, so a
            // Start invoked from the UI updates the bound properties there; an update without an
            // operation keeps the last text shown.
            var progress = new Progress<ProgressToken>(t =>
            {
                Progress = t.Progress;
                if (t.Operation != null) Operation = t.Operation;
            });
            try
            {
                // The live feed is stopped for the run, and this method does not restart it.
                Feed?.StartStopFeedAsync(false);
                Operation = "Scheduling";
                await mAssay.Assay.SchedulePatternCaptureAsync();
                // An OperationCanceledException from the run is reported as Stopped rather than as
                // a failure.
                await mAssay.Assay.RunAsync(mRunCancellation.Token, progress);
                Operation = "Finished";
            }
            catch (OperationCanceledException)
            {
                Operation = "Stopped";
            }
            catch (Exception ex)
            {
                App.LogException(ex);
                Operation = "Failed";
                mUIServices.MessageBoxes.Show("Assay", "The assay could not be run.", ex.Message, MessageIcon.Error, this);
            }
            finally
            {
                // Whatever the outcome, editing is re-enabled and the token source is dropped, so
                // StopCommand is disabled again.
                IsRunning = false;
                mRunCancellation = null;
            }
        }

        private void HandleFrameReady(RENRIVAN.Capture.UI.ImageViewers.VMHolographicFrame frame)
        {
            // The frame data is disposed once converted; freezing the bitmap lets it be used on a
            // thread other than the one that made it, such as the UI thread that binds LiveImage.
            using (var data = frame.Image.GetData())
            {
                var bitmap = data.ToBitmap();
                bitmap.Freeze();
                LiveImage = bitmap;
            }
        }
    }
}
