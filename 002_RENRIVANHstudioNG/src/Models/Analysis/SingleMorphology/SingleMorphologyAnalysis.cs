/*
 * Single-timepoint analysis whose datasets are SingleMorphologyDataset instances.
 */
using RENRIVAN.HstudioNG.Models.Analysis.FrameAnalysis;
using RENRIVAN.HstudioNG.Models.Experiments;

namespace RENRIVAN.HstudioNG.Models.Analysis.SingleMorphology
{
    /// <summary>
    /// Cell morphology per treatment at one timepoint.
    /// </summary>
    public class SingleMorphologyAnalysis : SingleTimepointAnalysis
    {
        public SingleMorphologyAnalysis(IFrameAnalysisProvider frameAnalysis) : base(AnalysisType.SingleMorphology, frameAnalysis)
        {
        }

        protected override IDataset CreateDataset()
        {
            // Timepoint choice, setup and XML handling come unchanged from the base; only the
            // dataset type differs.
            return new SingleMorphologyDataset(this, mFrameAnalysisProvider);
        }
    }
}
