/*
 * Sets up a cell count assay. The first time, it creates a pattern take setup with zero duration,
 * an interval of 1, both Fls frequencies at 0 and 30 positions per well. On later runs it either
 * clears the pattern or re-derives stage positions. It keeps a treatment list, clears conditions
 * and doses, saves the experiment, then builds the standard workflow and adds the workflow's page
 * as a child page.
 */
using RENRIVAN.HstudioNG.Models.Assay;
using RENRIVAN.HstudioNG.Services;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.Experiments
{
    public class VMCellCountAssay : VMAssay
    {
        public VMCellCountAssay(Assay assay, VMHoloMonitorM4 instrument, IUIServices uIServices, IApplication appService, bool regeneratePositions = false)
            : base(assay, instrument, uIServices, appService, regeneratePositions)
        {
        }

        public override void Dispose()
        {
            base.Dispose();
            // Workflow is created in Setup and disposed after the base.
            Workflow.Dispose();
        }

        public override int GetDefaultNumberOfTakePositionsPerWell()
        {
            // Used as the position count per well when a new take setup is created.
            return 30;
        }

        protected override void Setup(bool regeneratePositions)
        {
            var takeSetup = Experiment.TakeSetup as VMPatternTakeSetup;
            if (takeSetup == null)
            {
                takeSetup = Experiment.CreatePatternTakeSetup();
                takeSetup.InputDuration = 0;
                takeSetup.InputInterval = 1;
                takeSetup.FlsAFrequency = 0;
                takeSetup.FlsBFrequency = 0;
                takeSetup.NumCapturePositionsPerWell = GetDefaultNumberOfTakePositionsPerWell();
            }
            else if (regeneratePositions)
            {
                // An existing setup with regeneratePositions set has its pattern emptied rather
                // than recomputed.
                takeSetup.Pattern.Clear();
            }
            else
            {
                SetupStagePositions();
            }
            if (Experiment.TreatmentList == null)
                Experiment.CreateTreatmentList();
            Experiment.ConditionsAndDoses?.Clear();
            // Saved after the treatment and dose changes and before the workflow is built.
            Experiment.SaveToModel();
            // The flags are positional; their meaning is defined by VMStandardAssayWorkflow.
            Workflow = new VMStandardAssayWorkflow(this, mUIServices, mAppService.Colorsets,
                true,
                false,
                true,
                true,
                false,
                false,
                false,
                true,
                false,
                false);
            Page.AddChildPage(Workflow.Page, false);
        }
    }
}
