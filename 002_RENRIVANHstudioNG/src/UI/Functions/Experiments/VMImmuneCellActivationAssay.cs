/*
 * Sets up an immune cell activation assay with one position per well. The first time, it creates a
 * pattern take setup with a duration input of 4, an interval of 5 and both Fls frequencies at 0;
 * InstantCapture is not touched. On later runs it clears the pattern or re-derives stage
 * positions. A treatment list is kept, conditions and doses are cleared, and the experiment is
 * saved. A standard workflow that requires at least two batches is then added as a child page.
 */
using RENRIVAN.HstudioNG.Models.Assay;
using RENRIVAN.HstudioNG.Services;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.Experiments
{
    public class VMImmuneCellActivationAssay : VMAssay
    {
        public VMImmuneCellActivationAssay(Assay assay, VMHoloMonitorM4 instrument, IUIServices uIServices, IApplication appService, bool regeneratePositions = false)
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
            // One position per well, applied when a new take setup is created.
            return 1;
        }

        protected override void Setup(bool regeneratePositions)
        {
            var takeSetup = Experiment.TakeSetup as VMPatternTakeSetup;
            if (takeSetup == null)
            {
                takeSetup = Experiment.CreatePatternTakeSetup();
                takeSetup.InputDuration = 4;
                takeSetup.InputInterval = 5;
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
            // The flags are positional and defined by VMStandardAssayWorkflow; MinBatches is 2
            // here.
            Workflow = new VMStandardAssayWorkflow(this, mUIServices, mAppService.Colorsets,
                true,
                true,
                false,
                false,
                false,
                false,
                false,
                true,
                false,
                false)
            {
                MinBatches = 2
            };
            Page.AddChildPage(Workflow.Page, false);
        }
    }
}
