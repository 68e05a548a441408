/*
 * Sets up a fluorescence capture assay. The first time, it creates a pattern take setup with a
 * duration input of 24, an interval of 60, FlsAFrequency 1 and FlsBFrequency 0. Among these
 * assays, it is the only one with a nonzero Fls frequency. InstantCapture is recomputed from
 * Duration in both branches, and an existing setup has its pattern cleared or its stage positions
 * re-derived. A treatment list is kept and conditions and doses are cleared. The experiment is
 * then saved, and a standard workflow needing one batch is added as a child page.
 */
using System;
using RENRIVAN.HstudioNG.Models.Assay;
using RENRIVAN.HstudioNG.Services;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.Experiments
{
    public class VMFluorescenceCaptureAssay : VMAssay
    {
        public VMFluorescenceCaptureAssay(Assay assay, VMHoloMonitorM4 instrument, IUIServices uIServices, IApplication appService, bool regeneratePositions = false)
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
                takeSetup.InputDuration = 24;
                takeSetup.InputInterval = 60;
                takeSetup.FlsAFrequency = 1;
                takeSetup.FlsBFrequency = 0;
                takeSetup.NumCapturePositionsPerWell = GetDefaultNumberOfTakePositionsPerWell();
                takeSetup.InstantCapture = takeSetup.Duration == TimeSpan.Zero;
            }
            else
            {
                // Applied to an existing setup as well, so the flag matches its current Duration.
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
            // Conditions and doses are emptied because this assay works from a treatment list.
            Experiment.ConditionsAndDoses?.Clear();
            Experiment.SaveToModel();
            // The flags are positional and defined by VMStandardAssayWorkflow; the last two are
            // true only in this assay.
            Workflow = new VMStandardAssayWorkflow(this, mUIServices, mAppService.Colorsets,
                true,
                true,
                false,
                true,
                true,
                false,
                false,
                true,
                true,
                true)
            {
                MinBatches = 1
            };
            Page.AddChildPage(Workflow.Page, false);
        }
    }
}
