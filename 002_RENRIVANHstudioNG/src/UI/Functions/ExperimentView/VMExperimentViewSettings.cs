using System.Collections.Generic;
using System.Linq;
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.HstudioNG.UI.Functions.Analyses;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.ExperimentView
{
    /// <summary>
    /// The settings page of an experiment view, made of edit blocks. One block is edited at a
    /// time; the others are disabled meanwhile. Blocks edit their own copy of the experiment, and
    /// the experiment view takes the saved state when a block ends.
    /// </summary>
    public class VMExperimentViewSettings : VMViewPage
    {
        public VMExperimentView ExperimentView { get; }

        /// <summary>
        /// The experiment as the experiment view shows it.
        /// </summary>
        public VMExperiment SourceExperiment => ExperimentView.Experiment;

        /// <summary>
        /// The copy the blocks edit.
        /// </summary>
        public VMExperiment Experiment { get; }

        public List<VMFramePosition> FramePositions => ExperimentView.FramePositions;

        public List<VMSettingsBlock> Blocks { get; }

        public VMExperimentViewSettings(VMExperimentView experimentView, IUIServices uiServices)
        {
            ExperimentView = experimentView;
            Experiment = new VMExperiment(experimentView.Experiment.Model);
            Blocks = new List<VMSettingsBlock>
            {
                new VMSettingsBlockBasic(this, uiServices) { ViewTitle = "Experiment" },
                new VMSettingsBlockConditions(this, uiServices) { ViewTitle = "Conditions and doses" },
                new VMSettingsBlockTreatments(this, uiServices) { ViewTitle = "Treatments" },
                new VMSettingsBlockTrimPositions(this, uiServices) { ViewTitle = "Capture positions" },
                new VMSettingsBlockTrimTime(this, uiServices) { ViewTitle = "Duration" }
            };
            AddChildViews(Blocks);
            Page.MustHaveSelectedChild = false;
        }

        public void BeginEditBlock(VMSettingsBlock block)
        {
            foreach (var other in Blocks)
            {
                other.IsEnabled = other == block;
            }
            block.IsEditing = true;
        }

        public void EndEditBlock(VMSettingsBlock block)
        {
            block.IsEditing = false;
            foreach (var other in Blocks)
            {
                other.IsEnabled = true;
            }
            ExperimentView.HandleExperimentChanged();
        }

        /// <summary>
        /// The results of the experiment as listed in the experiment view.
        /// </summary>
        public List<VMAnalysisDocument> GetExperimentAnalyses()
        {
            return ExperimentView.AnalysesList.Analyses.ToList();
        }

        /// <summary>
        /// Null while the result list is not loaded, as results may then exist.
        /// </summary>
        public int? GetNoOfResultsBasedOnConditions()
        {
            return ExperimentView.AnalysesList.HasLoaded ? GetExperimentAnalyses().Count(a => a.UsesConditionsAndDoses) : (int?)null;
        }

        public int? GetNoOfResultsBasedOnTreatments()
        {
            return ExperimentView.AnalysesList.HasLoaded ? GetExperimentAnalyses().Count(a => a.UsesTreatments) : (int?)null;
        }
    }
}
