/*
 * Describes the wound healing assay, the third in-depth type in AssayInfo.IsInDepthAssay, with
 * fixed names and icons and no default analysis.
 */
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Assay;

namespace RENRIVAN.HstudioNG.Models.Applications
{
    public class WoundHealingAssayInfo : IAssayInfo
    {
        public AssayType Type => AssayType.WoundHealing;

        public string NameShort => "Wound Healing";

        public string NameLong => "Wound Healing Assay";

        public string IconPath => "/Resources/Images/assay_woundhealing.png";

        public string IconPathSmall => "/Resources/Images/assay_woundhealing_small.png";

        public string Description => string.Empty;

        /// <summary>
        /// None, the same default as Tracking and Morphology.
        /// </summary>
        public AnalysisType DefaultAnalysis => AnalysisType.None;
    }
}
