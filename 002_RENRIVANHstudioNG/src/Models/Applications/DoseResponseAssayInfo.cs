/*
 * Describes the kinetic dose response assay with fixed names and icon paths, and defaults to the
 * DoseResponse analysis.
 */
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Assay;

namespace RENRIVAN.HstudioNG.Models.Applications
{
    public class DoseResponseAssayInfo : IAssayInfo
    {
        public AssayType Type => AssayType.DoseResponse;

        public string NameShort => "Dose Response";

        public string NameLong => "Kinetic Dose Response Assay";

        public string IconPath => "/Resources/Images/assay_doseresponse.png";

        public string IconPathSmall => "/Resources/Images/assay_doseresponse_small.png";

        public string Description => string.Empty;

        /// <summary>
        /// Ties the assay to DoseResponseAnalysisInfo, the one analysis here that uses conditions
        /// and doses.
        /// </summary>
        public AnalysisType DefaultAnalysis => AnalysisType.DoseResponse;
    }
}
