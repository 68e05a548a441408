/*
 * Describes the single cell tracking assay, an in-depth type in AssayInfo.IsInDepthAssay, with no
 * default analysis.
 */
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Assay;

namespace RENRIVAN.HstudioNG.Models.Applications
{
    public class TrackingAssayInfo : IAssayInfo
    {
        public AssayType Type => AssayType.Tracking;

        public string NameShort => "Tracking";

        public string NameLong => "Single Cell Tracking";

        public string IconPath => "/Resources/Images/assay_celltracking.png";

        public string IconPathSmall => "/Resources/Images/assay_celltracking_small.png";

        public string Description => string.Empty;

        /// <summary>
        /// None, the same default as the other in-depth assays, Morphology and WoundHealing.
        /// </summary>
        public AnalysisType DefaultAnalysis => AnalysisType.None;
    }
}
