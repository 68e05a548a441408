/*
 * Describes the general capture assay with fixed names and icons and no default analysis.
 */
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Assay;

namespace RENRIVAN.HstudioNG.Models.Applications
{
    public class GeneralCaptureAssayInfo : IAssayInfo
    {
        public AssayType Type => AssayType.GeneralCapture;

        public string NameShort => "General Capture";

        /// <summary>
        /// Follows NameShort, so both names are always equal.
        /// </summary>
        public string NameLong => NameShort;

        public string IconPath => "/Resources/Images/generalcapture.png";

        public string IconPathSmall => "/Resources/Images/generalcapture_small.png";

        public string Description => string.Empty;

        /// <summary>
        /// Same None default as the fluorescence capture assay and the three in-depth assays.
        /// </summary>
        public AnalysisType DefaultAnalysis => AnalysisType.None;
    }
}
