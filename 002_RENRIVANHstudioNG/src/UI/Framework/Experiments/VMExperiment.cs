/*
 * Wraps an Experiment model with working copies of its texts, vessel, take setup, conditions and
 * treatments. LoadFromModel builds these copies and records a text snapshot through CurrentState.
 * SaveToModel writes them back as new objects or copies and takes a new snapshot, and HasChanges
 * compares the live text with that snapshot. SaveToStorage and LoadFromStorage wrap those two with
 * ExperimentUtils. Setting another vessel empties the well assignments.
 */
using System;
using System.Linq;
using RENRIVAN.Capture.Vessel;
using RENRIVAN.HstudioNG.Models.Experiments;
using RENRIVAN.HstudioNG.Utilities;
using RENRIVAN.UIBase;
using Cad = RENRIVAN.HstudioNG.Models.Experiments.ConditionsAndDoses;

namespace RENRIVAN.HstudioNG.UI.Framework
{
    /// <summary>
    /// An experiment as listed and edited. Edits go to working copies; SaveToModel writes them to
    /// the model and SaveToStorage stores it. LoadFromModel drops the edits.
    /// </summary>
    public class VMExperiment : VMBase, IDisposable
    {
        private string mTitle;
        private string mDescription;
        private string mCellType;
        private VMVesselConfiguration mVessel;
        private IVMTakeSetup mTakeSetup;
        private VMConditionsAndDoses mConditionsAndDoses;
        private TreatmentList mTreatmentList;
        private bool mIsSelected;
        private VMExperimentOperations mOperations;
        /// <summary>
        /// The CurrentState text from the last load or save.
        /// </summary>
        private string mSavedState;

        public Experiment Model { get; }

        public Guid GUID => Model.GUID;
        public DateTime SetupDate => Model.Date;
        public Models.Assay.AssayType AssayType => Model.AssayType;

        public string Title
        {
            get { return mTitle; }
            set { SetProperty(ref mTitle, value); }
        }

        public string Description
        {
            get { return mDescription; }
            set { SetProperty(ref mDescription, value); }
        }

        public string CellType
        {
            get { return mCellType; }
            set { SetProperty(ref mCellType, value); }
        }

        /// <summary>
        /// Setting another vessel clears the wells of conditions, treatments and positions, which
        /// belong to the old one.
        /// </summary>
        public VMVesselConfiguration Vessel
        {
            get { return mVessel; }
            set
            {
                if (SetProperty(ref mVessel, value))
                {
                    // The ConditionsAndDoses and TreatmentList objects stay the same, so the two
                    // notifications below are raised explicitly to refresh bindings to their
                    // contents.
                    ConditionsAndDoses?.Clear();
                    TreatmentList?.Clear();
                    (TakeSetup as VMPatternTakeSetup)?.Pattern.Clear();
                    NotifyPropertyChanged(nameof(ConditionsAndDoses));
                    NotifyPropertyChanged(nameof(TreatmentList));
                }
            }
        }

        public IVMTakeSetup TakeSetup
        {
            get { return mTakeSetup; }
            private set { SetProperty(ref mTakeSetup, value); }
        }

        public VMConditionsAndDoses ConditionsAndDoses
        {
            get { return mConditionsAndDoses; }
            private set { SetProperty(ref mConditionsAndDoses, value); }
        }

        public TreatmentList TreatmentList
        {
            get { return mTreatmentList; }
            private set { SetProperty(ref mTreatmentList, value); }
        }

        /// <summary>
        /// This is true even for an empty setup, as long as one exists.
        /// </summary>
        public bool HasConditionsAndDosesConfig => ConditionsAndDoses != null;
        public bool HasConditions => ConditionsAndDoses?.HasConditions ?? false;
        public bool HasTreatmentConfig => TreatmentList != null;
        /// <summary>
        /// This is false when there is no treatment list.
        /// </summary>
        public bool HasTreatments => !(TreatmentList?.IsEmpty ?? true);

        /// <summary>
        /// HasChanges is recomputed on every read, and it is raised explicitly only by SaveToModel
        /// and LoadFromModel.
        /// </summary>
        public bool HasChanges => CurrentState() != mSavedState;

        public bool IsOngoing => Model.CaptureSummary.LastCaptureStatus == Experiment.CaptureStatuses.Capturing;

        public bool IsUnhandledExperimentType => Model.AssayType == Models.Assay.AssayType.Unknown;

        public string StorageSizeString => Utils.StorageSizeString(Model.CaptureSummary.StorageSizeKb);

        public bool IsSelected
        {
            get { return mIsSelected; }
            set { SetProperty(ref mIsSelected, value); }
        }

        public VMExperimentOperations Operations
        {
            get { return mOperations; }
            set { SetProperty(ref mOperations, value); }
        }

        public VMExperiment(Experiment model)
        {
            Model = model;
            // The fields and the snapshot are filled before anything can read them.
            LoadFromModel();
        }

        /// <summary>
        /// The working copies hold no resources; the experiment model stays with its lister.
        /// </summary>
        public void Dispose()
        {
        }

        public VMPatternTakeSetup CreatePatternTakeSetup()
        {
            // A new empty pattern replaces any existing take setup. It is returned so the caller
            // can fill it.
            var takeSetup = new VMPatternTakeSetup(new PatternTakeSetup());
            TakeSetup = takeSetup;
            return takeSetup;
        }

        public void CreateConditionAndDoses()
        {
            // The new, empty setup resolves wells against the current Vessel.
            ConditionsAndDoses = new VMConditionsAndDoses(new Cad.ConditionsAndDoses(), Vessel);
        }

        public void CreateTreatmentList()
        {
            TreatmentList = new TreatmentList(Model);
        }

        /// <summary>
        /// Replaces the treatments by one per control and one per dose of the current conditions.
        /// </summary>
        public void GenerateTreatmentsSetupFromConditions()
        {
            // The list is built completely and then assigned once. Without conditions the result
            // is an empty list, not null.
            var treatments = new TreatmentList(Model);
            if (ConditionsAndDoses != null)
            {
                // Works on a fresh model from ToModel, so unsaved edits to the conditions are
                // included.
                foreach (var treatment in ConditionsAndDoses.ToModel().GenerateTreatments())
                {
                    treatments.AddTreatment(treatment);
                }
            }
            TreatmentList = treatments;
        }

        /// <summary>
        /// Fresh working copies of the model's setup; edits are dropped.
        /// </summary>
        public void LoadFromModel()
        {
            // The fields are set directly, skipping the Vessel setter that would clear the wells.
            // A single NotifyAllPropertiesChanged follows at the end.
            mTitle = Model.Title;
            mDescription = Model.Description;
            mCellType = Model.CellType;
            mVessel = Model.Vessel != null ? new VMVesselConfiguration(Model.Vessel) : null;
            // The pattern is cloned because VMPatternTakeSetup writes each edit into its model,
            // and the experiment's own setup must stay unchanged until it is saved. Any other take
            // setup type gives null.
            mTakeSetup = Model.TakeSetup is PatternTakeSetup pattern ? new VMPatternTakeSetup((PatternTakeSetup)pattern.Clone()) : null;
            // Uses the freshly built mVessel, so wells resolve to this view's VMWell instances.
            mConditionsAndDoses = Model.ConditionsAndDoses != null ? new VMConditionsAndDoses(Model.ConditionsAndDoses, mVessel) : null;
            mTreatmentList = Model.TreatmentList?.Copy(Model);
            // The snapshot is taken last, so HasChanges is false right after loading.
            mSavedState = CurrentState();
            NotifyAllPropertiesChanged();
        }

        public void SaveToModel()
        {
            // Null texts are stored as empty strings.
            Model.Title = Title ?? string.Empty;
            Model.Description = Description ?? string.Empty;
            Model.CellType = CellType ?? string.Empty;
            Model.Vessel = Vessel?.Model;
            // The take setup is cloned again, so later edits to the working setup do not reach the
            // saved model.
            Model.TakeSetup = TakeSetup?.Model.Clone();
            Model.ConditionsAndDoses = ConditionsAndDoses?.ToModel();
            Model.TreatmentList = TreatmentList?.Copy(Model);
            // The new snapshot makes HasChanges false until the next edit.
            mSavedState = CurrentState();
            NotifyPropertyChanged(nameof(HasChanges));
        }

        public void LoadFromStorage()
        {
            ExperimentUtils.LoadFromStorage(Model);
            LoadFromModel();
        }

        public void SaveToStorage()
        {
            // SaveToModel runs first, so storage receives the current edits.
            SaveToModel();
            ExperimentUtils.SaveToStorage(Model);
            NotifyPropertyChanged(nameof(StorageSizeString));
        }

        /// <summary>
        /// The edited setup as text, to tell whether it differs from what was loaded or saved.
        /// </summary>
        private string CurrentState()
        {
            // Example: a control "Ctrl" with hue 120 on wells 1 and 2 gives "Ctrl:120:1,2". A
            // condition "Drug" in µM using that first control, with doses 10 on well 3 and 20 on
            // well 5, gives "Drug:µM:120:0:10=3/20=5". The index is -1 when the condition has no
            // control in the list.
            string conditions = ConditionsAndDoses == null ? "-" : string.Join(";",
                ConditionsAndDoses.Controls.Select(c => c.Name + ":" + c.WellHue + ":" + string.Join(",", c.Wells.Select(w => w.ID)))
                .Concat(ConditionsAndDoses.Conditions.Select(c => c.Title + ":" + c.Unit + ":" + c.WellHue + ":" + ConditionsAndDoses.Controls.IndexOf(c.Control) + ":"
                    + string.Join("/", c.Doses.Select(d => d.Value + "=" + string.Join(",", d.Wells.Select(w => w.ID)))))));
            // A missing setup gives "-", so a null setup differs from an empty one, which joins to
            // "".
            string treatments = TreatmentList == null ? "-" : string.Join(";",
                TreatmentList.Treatments.Select(t => t.Title + ":" + t.Hue + ":" + string.Join(",", t.WellIDs)));
            // The vessel is compared by GUID. Take setup settings are not part of this text.
            return string.Join("|", Title, Description, CellType, Vessel?.Model.GUID, conditions, treatments);
        }
    }
}
