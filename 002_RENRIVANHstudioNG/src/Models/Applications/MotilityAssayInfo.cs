/*
 * Describes the kinetic motility assay with fixed names and icons, and defaults to the Motility
 * analysis.
 */
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Assay;

namespace RENRIVAN.HstudioNG.Models.Applications
{
    public class MotilityAssayInfo : IAssayInfo
    {
        public AssayType Type => AssayType.Motility;

        public string NameShort => "Motility";

        public string NameLong => "Kinetic Motility Assay";

        public string IconPath => "/Resources/Images/assay_motility.png";

        public string IconPathSmall => "/Resources/Images/assay_motility_small.png";

        public string Description => string.Empty;

        /// <summary>
        /// The registry's Motility entry also holds this assay alongside the Motility analysis
        /// type.
        /// </summary>
        public AnalysisType DefaultAnalysis => AnalysisType.Motility;
    }
}
