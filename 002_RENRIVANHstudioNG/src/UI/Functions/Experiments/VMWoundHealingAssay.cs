/*
 * Sets up a wound healing assay with zero default positions per well. The first time, it creates a
 * pattern take setup with a duration input of 24, an interval of 15 and both Fls frequencies at 0;
 * InstantCapture is not touched. On later runs it clears the pattern or re-derives stage
 * positions. A treatment list is kept and conditions and doses are cleared. The experiment is then
 * saved, and a standard workflow needing two batches is added as a child page.
 */
using RENRIVAN.HstudioNG.Models.Assay;
using RENRIVAN.HstudioNG.Services;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.Experiments
{
    public class VMWoundHealingAssay : VMAssay
    {
        public VMWoundHealingAssay(Assay assay, VMHoloMonitorM4 instrument, IUIServices uIServices, IApplication appService, bool regeneratePositions = false)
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
            // Zero is the position count per well given to a newly created take setup.
            return 0;
        }

        protected override void Setup(bool regeneratePositions)
        {
            var takeSetup = Experiment.TakeSetup as VMPatternTakeSetup;
            if (takeSetup == null)
            {
                takeSetup = Experiment.CreatePatternTakeSetup();
                takeSetup.InputDuration = 24;
                takeSetup.InputInterval = 15;
                takeSetup.FlsAFrequency = 0;
                takeSetup.FlsBFrequency = 0;
                takeSetup.NumCapturePositionsPerWell = GetDefaultNumberOfTakePositionsPerWell();
            }
            else if (regeneratePositions)
            {
                // With regeneratePositions set, the pattern is emptied rather than rebuilt.
                takeSetup.Pattern.Clear();
            }
            else
            {
                SetupStagePositions();
            }
            if (Experiment.TreatmentList == null)
                Experiment.CreateTreatmentList();
            // Conditions and doses are cleared because this assay uses a treatment list.
            Experiment.ConditionsAndDoses?.Clear();
            Experiment.SaveToModel();
            // The flags match the tracking assay's, and MinBatches is likewise 2; their meaning is
            // defined by VMStandardAssayWorkflow.
            Workflow = new VMStandardAssayWorkflow(this, mUIServices, mAppService.Colorsets,
                true,
                true,
                false,
                true,
                false,
                false,
                false,
                true,
                true,
                false)
            {
                MinBatches = 2
            };
            Page.AddChildPage(Workflow.Page, false);
        }
    }
}
