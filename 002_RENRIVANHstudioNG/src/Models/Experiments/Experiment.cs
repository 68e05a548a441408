using System;
using System.Linq;
using System.Threading;
using RENRIVAN.Capture.Vessel;
using RENRIVAN.HstudioNG.Models.Vessel;

namespace RENRIVAN.HstudioNG.Models.Experiments
{
    /// <summary>
    /// An experiment: its setup (vessel, time plan, conditions and doses, treatments), what was
    /// captured and where it is stored. Experiments are kept once per GUID by the database lister,
    /// so they compare by reference.
    /// </summary>
    public class Experiment
    {
        public enum CaptureStatuses
        {
            NotStarted,
            Capturing,
            FullyCompleted,
            PartiallyCompleted,
            CompletedWithAlterations,
            Aborted,
            Failed
        }

        public class CaptureStats
        {
            public CaptureStatuses LastCaptureStatus { get; set; }
            public uint StorageSizeKb { get; set; }
            public DateTime FirstFrameCapturedAt { get; set; }
            public DateTime LastFrameCapturedAt { get; set; }
            public int NumberOfCapturedBatches { get; set; }

            public CaptureStats Copy()
            {
                return (CaptureStats)MemberwiseClone();
            }
        }

        private ConditionsAndDoses.ConditionsAndDoses mConditionsAndDoses;
        private TreatmentList mTreatmentList;
        private VesselConfiguration mVessel;

        public Guid GUID { get; }

        /// <summary>
        /// The context that storage events are posted to; may be null.
        /// </summary>
        public SynchronizationContext Context { get; }

        public string Title { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string CellType { get; set; } = string.Empty;

        /// <summary>
        /// When the capture of the experiment was started.
        /// </summary>
        public DateTime Date { get; set; }

        public Assay.AssayType AssayType { get; set; } = Assay.AssayType.Unknown;
        public string HardwareInfo { get; set; } = string.Empty;
        public string SoftwareInfo { get; set; } = string.Empty;

        public Guid VesselGUID { get; set; }

        /// <summary>
        /// Resolved from the loaded vessel configurations by VesselGUID; null when unknown.
        /// </summary>
        public VesselConfiguration Vessel
        {
            get
            {
                if (mVessel == null || mVessel.GUID != VesselGUID)
                {
                    mVessel = VesselGUID == Guid.Empty ? null : Vessels.Instance.Configurations.FirstOrDefault(c => c.GUID == VesselGUID);
                }
                return mVessel;
            }
            set
            {
                mVessel = value;
                VesselGUID = value?.GUID ?? Guid.Empty;
            }
        }

        public ITakeSetup TakeSetup { get; set; }

        public ConditionsAndDoses.ConditionsAndDoses ConditionsAndDoses
        {
            get { return mConditionsAndDoses; }
            set
            {
                mConditionsAndDoses = value;
                mConditionsAndDoses?.AttachTo(this);
            }
        }

        public TreatmentList TreatmentList
        {
            get { return mTreatmentList; }
            set
            {
                mTreatmentList = value;
                mTreatmentList?.AttachTo(this);
            }
        }

        public CaptureStats CaptureSummary { get; set; } = new CaptureStats();

        public ExperimentData Data { get; } = new ExperimentData();

        public ExperimentStorage Storage { get; }

        public bool IsDeleted { get; set; }

        public Experiment(Guid guid, SynchronizationContext context)
        {
            GUID = guid;
            Context = context;
            Storage = new ExperimentStorage(this);
        }

        /// <summary>
        /// Copies the setup and the capture summary, not the GUID, the captured frames or the
        /// storage.
        /// </summary>
        public void CopyTo(Experiment target)
        {
            target.Title = Title;
            target.Description = Description;
            target.CellType = CellType;
            target.Date = Date;
            target.AssayType = AssayType;
            target.HardwareInfo = HardwareInfo;
            target.SoftwareInfo = SoftwareInfo;
            target.VesselGUID = VesselGUID;
            target.TakeSetup = TakeSetup?.Clone();
            target.ConditionsAndDoses = ConditionsAndDoses?.Copy();
            target.TreatmentList = TreatmentList?.Copy(target);
            target.CaptureSummary = CaptureSummary.Copy();
        }

        public override string ToString()
        {
            return Title;
        }
    }
}
