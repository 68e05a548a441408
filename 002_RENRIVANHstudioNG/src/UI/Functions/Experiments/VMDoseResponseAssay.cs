/*
 * Sets up a dose response assay. The first time, it creates a pattern take setup with a duration
 * input of 48, an interval of 60, both Fls frequencies at 0 and the base class's default position
 * count. Unlike the treatment-list assays, it keeps conditions and doses and clears any treatment
 * list. In both branches InstantCapture is recomputed as whether Duration is zero. The experiment
 * is then saved, and a standard workflow needing at least one batch is added as a child page.
 */
using System;
using RENRIVAN.HstudioNG.Models.Assay;
using RENRIVAN.HstudioNG.Services;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.Experiments
{
    public class VMDoseResponseAssay : VMAssay
    {
        public VMDoseResponseAssay(Assay assay, VMHoloMonitorM4 instrument, IUIServices uIServices, IApplication appService, bool regeneratePositions = false)
            : base(assay, instrument, uIServices, appService, regeneratePositions)
        {
        }

        public override void Dispose()
        {
            base.Dispose();
            // Workflow is created in Setup and disposed after the base.
            Workflow.Dispose();
        }

        protected override void Setup(bool regeneratePositions)
        {
            var takeSetup = Experiment.TakeSetup as VMPatternTakeSetup;
            if (takeSetup == null)
            {
                takeSetup = Experiment.CreatePatternTakeSetup();
                takeSetup.InputDuration = 48;
                takeSetup.InputInterval = 60;
                takeSetup.FlsAFrequency = 0;
                takeSetup.FlsBFrequency = 0;
                takeSetup.NumCapturePositionsPerWell = GetDefaultNumberOfTakePositionsPerWell();
                takeSetup.InstantCapture = takeSetup.Duration == TimeSpan.Zero;
            }
            else
            {
                // Recomputed for an existing setup too, so the flag follows its stored Duration.
                takeSetup.InstantCapture = takeSetup.Duration == TimeSpan.Zero;
                if (regeneratePositions)
                {
                    // With regeneratePositions set, the pattern is emptied instead of re-deriving
                    // stage positions.
                    takeSetup.Pattern.Clear();
                }
                else
                {
                    SetupStagePositions();
                }
            }
            // This assay uses conditions and doses instead of a treatment list.
            if (Experiment.ConditionsAndDoses == null)
                Experiment.CreateConditionAndDoses();
            Experiment.TreatmentList?.Clear();
            Experiment.SaveToModel();
            // The flags are positional and defined by VMStandardAssayWorkflow; MinBatches sets the
            // minimum number of batches.
            Workflow = new VMStandardAssayWorkflow(this, mUIServices, mAppService.Colorsets,
                false,
                true,
                false,
                false,
                true,
                true,
                false,
                true,
                false,
                false)
            {
                MinBatches = 1
            };
            Page.AddChildPage(Workflow.Page, false);
        }
    }
}
