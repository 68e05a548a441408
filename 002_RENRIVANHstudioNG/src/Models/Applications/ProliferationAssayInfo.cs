/*
 * Describes the kinetic proliferation assay with fixed names and icon paths, and defaults to the
 * Proliferation analysis.
 */
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Assay;

namespace RENRIVAN.HstudioNG.Models.Applications
{
    public class ProliferationAssayInfo : IAssayInfo
    {
        public AssayType Type => AssayType.Proliferation;

        public string NameShort => "Proliferation";

        public string NameLong => "Kinetic Proliferation Assay";

        public string IconPath => "/Resources/Images/assay_proliferation.png";

        /// <summary>
        /// Same file as ProliferationAnalysisInfo.IconPath.
        /// </summary>
        public string IconPathSmall => "/Resources/Images/assay_proliferation_small.png";

        public string Description => string.Empty;

        public AnalysisType DefaultAnalysis => AnalysisType.Proliferation;
    }
}
