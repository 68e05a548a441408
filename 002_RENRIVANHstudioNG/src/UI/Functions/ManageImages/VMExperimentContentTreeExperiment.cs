using RENRIVAN.HstudioNG.UI.Framework;

namespace RENRIVAN.HstudioNG.UI.Functions.ManageImages
{
    /// <summary>
    /// Root of the image tree; its children are the datasets of the analysis.
    /// </summary>
    public class VMExperimentContentTreeExperiment : VMExperimentContentTreeItem
    {
        public override VMExperimentContentTreeItem Parent => null;

        public VMExperiment Experiment { get; }

        public VMExperimentContentTreeExperiment(VMExperiment experiment, VMExperimentContentViewer parentTree) : base(experiment.Title, parentTree)
        {
            Experiment = experiment;
        }
    }
}
