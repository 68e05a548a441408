/*
 * Describes the cell morphology assay, one of the three in-depth types in
 * AssayInfo.IsInDepthAssay, with no default analysis.
 */
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Assay;

namespace RENRIVAN.HstudioNG.Models.Applications
{
    public class MorphologyAssayInfo : IAssayInfo
    {
        public AssayType Type => AssayType.Morphology;

        public string NameShort => "Morphology";

        public string NameLong => "Cell Morphology";

        public string IconPath => "/Resources/Images/assay_cellmorphology.png";

        public string IconPathSmall => "/Resources/Images/assay_cellmorphology_small.png";

        public string Description => string.Empty;

        /// <summary>
        /// None, as for the other in-depth assays, Tracking and WoundHealing.
        /// </summary>
        public AnalysisType DefaultAnalysis => AnalysisType.None;
    }
}
