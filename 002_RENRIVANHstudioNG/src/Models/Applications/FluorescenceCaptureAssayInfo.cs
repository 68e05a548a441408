/*
 * Describes the fluorescence capture assay, which has no default analysis and whose long name
 * reuses the short one.
 */
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Assay;

namespace RENRIVAN.HstudioNG.Models.Applications
{
    public class FluorescenceCaptureAssayInfo : IAssayInfo
    {
        public AssayType Type => AssayType.FluorescenceCapture;

        public string NameShort => "Fluorescence Capture";

        /// <summary>
        /// Reads NameShort each time, so the two names always match.
        /// </summary>
        public string NameLong => NameShort;

        public string IconPath => "/Resources/Images/assay_fluorescence.png";

        public string IconPathSmall => "/Resources/Images/assay_doseresponse_small.png";

        public string Description => string.Empty;

        /// <summary>
        /// Uses None rather than the Unknown value that UnknownAssayInfo uses.
        /// </summary>
        public AnalysisType DefaultAnalysis => AnalysisType.None;
    }
}
