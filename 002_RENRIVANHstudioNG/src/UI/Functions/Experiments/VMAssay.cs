using System;
using System.Linq;
using RENRIVAN.HstudioNG.Models.Applications;
using RENRIVAN.HstudioNG.Models.Assay;
using RENRIVAN.HstudioNG.Services;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.Experiments
{
    /// <summary>
    /// Base of the assay view models: the assay, its experiment being set up and the instrument
    /// it runs on. Each assay type sets the experiment up in Setup and adds its workflow page.
    /// </summary>
    public abstract class VMAssay : VMViewPage, IDisposable
    {
        protected IUIServices mUIServices;
        protected IApplication mAppService;

        public Assay Assay { get; }
        public VMHoloMonitorM4 Instrument { get; }
        public VMExperiment Experiment { get; }
        public VMStandardAssayWorkflow Workflow { get; protected set; }

        internal IApplication Application => mAppService;

        protected VMAssay(Assay assay, VMHoloMonitorM4 instrument, IUIServices uiServices, IApplication appService, bool regeneratePositions)
        {
            Assay = assay;
            Instrument = instrument;
            mUIServices = uiServices;
            mAppService = appService;
            Experiment = new VMExperiment(assay.Experiment);
            ViewTitle = AssayInfo.FromType(assay.Type).NameLong;
            Setup(regeneratePositions);
        }

        public virtual void Dispose()
        {
            Experiment.Dispose();
            Assay.Dispose();
        }

        /// <summary>
        /// Positions per well of a new take setup; the assay types that need another number
        /// override it.
        /// </summary>
        public virtual int GetDefaultNumberOfTakePositionsPerWell()
        {
            return 5;
        }

        protected abstract void Setup(bool regeneratePositions);

        /// <summary>
        /// Keeps the take positions of the base experiment: positions in wells that the vessel
        /// does not have are dropped, and the rest are numbered anew.
        /// </summary>
        protected void SetupStagePositions()
        {
            var takeSetup = Experiment.TakeSetup as VMPatternTakeSetup;
            if (takeSetup == null)
            {
                return;
            }
            var wellIDs = Experiment.Vessel?.Wells.Select(w => w.ID).ToList() ?? new System.Collections.Generic.List<int>();
            var kept = takeSetup.Pattern.Where(p => wellIDs.Contains(p.WellID)).ToList();
            takeSetup.Pattern.Clear();
            foreach (var position in kept)
            {
                takeSetup.Model.AddPosition(position.WellID, position.OffsetX, position.OffsetY, position.OffsetZ);
            }
            takeSetup.NotifyPatternChanged();
        }

        protected override void OnViewClosedInternal()
        {
            Dispose();
        }

        protected override bool OnViewClosingInternal()
        {
            // A running assay is stopped first; closing is held back while it runs.
            if (Workflow?.IsRunning == true)
            {
                mUIServices.MessageBoxes.Show("Assay running", "Stop the assay before closing it.", null, MessageIcon.Warning, this);
                return true;
            }
            return base.OnViewClosingInternal();
        }
    }
}
