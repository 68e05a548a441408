using RENRIVAN.HstudioNG.Models.Analysis.CellCount;
using RENRIVAN.HstudioNG.Models.Analysis.FrameAnalysis;
using RENRIVAN.HstudioNG.Models.Experiments;

namespace RENRIVAN.HstudioNG.Models.Analysis.CellQC
{
    /// <summary>
    /// Quality control of the cells at one timepoint: the cell density of every capture position
    /// per treatment.
    /// </summary>
    public class CellQCAnalysis : SingleTimepointAnalysis
    {
        public CellQCAnalysis(IFrameAnalysisProvider frameAnalysis) : base(AnalysisType.CellQC, frameAnalysis)
        {
        }

        protected override IDataset CreateDataset()
        {
            return new CellCountDataset(this, mFrameAnalysisProvider);
        }
    }
}
