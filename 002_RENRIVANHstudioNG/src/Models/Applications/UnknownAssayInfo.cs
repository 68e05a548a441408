/*
 * Describes an assay of unknown type; AssayInfo.FromType returns it for AssayType.Unknown, and it
 * defaults to the Unknown analysis.
 */
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Assay;

namespace RENRIVAN.HstudioNG.Models.Applications
{
    public class UnknownAssayInfo : IAssayInfo
    {
        public AssayType Type => AssayType.Unknown;

        public string NameShort => "Unknown experiment type";

        public string NameLong => NameShort;

        /// <summary>
        /// Both icon paths use the unknown image, which UnknownAnalysisInfo also uses.
        /// </summary>
        public string IconPath => "/Resources/Images/assay_unknown.png";

        public string IconPathSmall => "/Resources/Images/assay_unknown.png";

        public string Description => string.Empty;

        public AnalysisType DefaultAnalysis => AnalysisType.Unknown;
    }
}
