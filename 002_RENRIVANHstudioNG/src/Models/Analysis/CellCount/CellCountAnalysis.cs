/*
 * Ties the cell count analysis type to a CellCountDataset, which the single-timepoint base creates
 * through CreateDataset and fills from the frame results of the shared provider.
 */
using RENRIVAN.HstudioNG.Models.Analysis.FrameAnalysis;
using RENRIVAN.HstudioNG.Models.Experiments;

namespace RENRIVAN.HstudioNG.Models.Analysis.CellCount
{
    /// <summary>
    /// Cell density per treatment at one timepoint.
    /// </summary>
    public class CellCountAnalysis : SingleTimepointAnalysis
    {
        public CellCountAnalysis(IFrameAnalysisProvider frameAnalysis) : base(AnalysisType.CellCount, frameAnalysis)
        {
        }

        protected override IDataset CreateDataset()
        {
            return new CellCountDataset(this, mFrameAnalysisProvider);
        }
    }
}
