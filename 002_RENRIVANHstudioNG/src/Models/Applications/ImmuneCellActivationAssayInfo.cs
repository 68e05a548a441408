/*
 * Describes the immune cell activation assay with fixed names, and defaults to the
 * ImmuneCellActivation analysis.
 */
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Assay;

namespace RENRIVAN.HstudioNG.Models.Applications
{
    public class ImmuneCellActivationAssayInfo : IAssayInfo
    {
        public AssayType Type => AssayType.ImmuneCellActivation;

        public string NameShort => "Immune Cell Activation";

        public string NameLong => "Immune Cell Activation Assay";

        /// <summary>
        /// Both icon paths point to one file, so the large and small displays show the same image.
        /// </summary>
        public string IconPath => "/Resources/Images/assay_immunecellactivation.png";

        public string IconPathSmall => "/Resources/Images/assay_immunecellactivation.png";

        public string Description => string.Empty;

        public AnalysisType DefaultAnalysis => AnalysisType.ImmuneCellActivation;
    }
}
