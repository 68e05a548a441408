/*
 * A view page that holds settable references to its parent experiment view and to the experiment
 * it shows.
 */
using RENRIVAN.HstudioNG.UI.Framework;
using RENRIVAN.UIBase;

namespace RENRIVAN.HstudioNG.UI.Functions.ExperimentView
{
    public class VMExperimentViewOverview : VMViewPage
    {
        public VMExperimentView ExperimentView { get; set; }
        public VMExperiment Experiment { get; set; }
    }
}
