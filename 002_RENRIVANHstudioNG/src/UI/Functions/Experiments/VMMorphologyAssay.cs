/*
 * Sets up a morphology assay. The first time, it creates a pattern take setup with a duration
 * input of 48, an interval of 12 and both Fls frequencies at 0, and it switches the interval unit
 * to hours. In both branches InstantCapture is recomputed as whether Duration is zero, and an
 * existing setup has its pattern cleared or its stage positions re-derived. A treatment list is
 * kept and conditions and doses are cleared. The experiment is then saved, and a standard workflow
 * needing one batch is added as a child page.
 */
using System;
using RENRIVAN.HstudioNG.Models.Assay;
using RENRIVAN.HstudioNG.Services;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.Experiments
{
    public class VMMorphologyAssay : VMAssay
    {
        public VMMorphologyAssay(Assay assay, VMHoloMonitorM4 instrument, IUIServices uIServices, IApplication appService, bool regeneratePositions = false)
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
                takeSetup.InputInterval = 12;
                takeSetup.FlsAFrequency = 0;
                takeSetup.FlsBFrequency = 0;
                // Only this assay sets IntervalUnit, so the interval of 12 is counted in hours.
                takeSetup.IntervalUnit = TimeUnit.Hours;
                takeSetup.NumCapturePositionsPerWell = GetDefaultNumberOfTakePositionsPerWell();
                // Computed after IntervalUnit is set, so Duration reflects the hour-based
                // interval.
                takeSetup.InstantCapture = takeSetup.Duration == TimeSpan.Zero;
            }
            else
            {
                // Recomputed for an existing setup so the flag follows its stored Duration.
                takeSetup.InstantCapture = takeSetup.Duration == TimeSpan.Zero;
                if (regeneratePositions)
                {
                    takeSetup.Pattern.Clear();
                }
                else
                {
                    SetupStagePositions();
                }
            }
            if (Experiment.TreatmentList == null)
                Experiment.CreateTreatmentList();
            // Conditions and doses are cleared because this assay uses a treatment list.
            Experiment.ConditionsAndDoses?.Clear();
            Experiment.SaveToModel();
            // The flags are positional and defined by VMStandardAssayWorkflow.
            Workflow = new VMStandardAssayWorkflow(this, mUIServices, mAppService.Colorsets,
                true,
                true,
                false,
                true,
                true,
                false,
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
