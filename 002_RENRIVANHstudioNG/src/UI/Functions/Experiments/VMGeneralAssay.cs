/*
 * Prepares the experiment for the assay types that share a generic treatments-and-time-plan
 * workflow and builds that workflow, with cell QC treated as a single end-point capture.
 */
using RENRIVAN.HstudioNG.Models.Assay;
using RENRIVAN.HstudioNG.Services;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.Experiments
{
    /// <summary>
    /// The assays offered without a set-up of their own (proliferation, motility, cell QC and
    /// general capture): treatments and a time plan, or for cell QC a single capture.
    /// </summary>
    public class VMGeneralAssay : VMAssay
    {
        public VMGeneralAssay(Assay assay, VMHoloMonitorM4 instrument, IUIServices uIServices, IApplication appService, bool regeneratePositions = false)
            : base(assay, instrument, uIServices, appService, regeneratePositions)
        {
        }

        public override void Dispose()
        {
            base.Dispose();
            // Workflow is assigned in Setup, which the base constructor runs, so it is set by the
            // time Dispose is called.
            Workflow.Dispose();
        }

        protected override void Setup(bool regeneratePositions)
        {
            bool endPoint = Assay.Type == AssayType.CellQC;
            var takeSetup = Experiment.TakeSetup as VMPatternTakeSetup;
            if (takeSetup == null)
            {
                // Only a new take setup gets defaults: cell QC gets duration 0 and interval 1, so
                // it captures once, while the other types get 24 and 30.
                takeSetup = Experiment.CreatePatternTakeSetup();
                takeSetup.InputDuration = endPoint ? 0 : 24;
                takeSetup.InputInterval = endPoint ? 1 : 30;
                takeSetup.NumCapturePositionsPerWell = GetDefaultNumberOfTakePositionsPerWell();
            }
            else if (regeneratePositions)
            {
                // Clearing leaves the pattern empty, so the workflow generates fresh positions
                // when the run starts.
                takeSetup.Pattern.Clear();
            }
            else
            {
                SetupStagePositions();
            }
            // A zero duration, as in the cell QC default, makes the setup capture once immediately
            // instead of as a timed series.
            takeSetup.InstantCapture = takeSetup.Duration == System.TimeSpan.Zero;
            if (Experiment.TreatmentList == null)
                Experiment.CreateTreatmentList();
            // The workflow below is built with conditions and doses turned off, so any conditions
            // carried over from a base experiment are dropped.
            Experiment.ConditionsAndDoses?.Clear();
            Experiment.SaveToModel();
            // The flags in order: treatments on, time-lapse unless cell QC, end point only for
            // cell QC, fluorescence allowed, positions per well allowed, conditions off,
            // fluorescence autofocus off, holographic capture on, manual positions only for
            // motility and general capture, and fluorescence not required.
            Workflow = new VMStandardAssayWorkflow(this, mUIServices, mAppService.Colorsets,
                true,
                !endPoint,
                endPoint,
                true,
                true,
                false,
                false,
                true,
                Assay.Type == AssayType.Motility || Assay.Type == AssayType.GeneralCapture,
                false)
            {
                MinBatches = Assay.Type == AssayType.Motility ? 2 : 1
            };
            Page.AddChildPage(Workflow.Page, false);
        }
    }
}
