/*
 * Describes the cell quality control assay with constant names and icon paths, and defaults to the
 * CellQC analysis.
 */
using RENRIVAN.HstudioNG.Models.Analysis;
using RENRIVAN.HstudioNG.Models.Assay;

namespace RENRIVAN.HstudioNG.Models.Applications
{
    public class CellQCAssayInfo : IAssayInfo
    {
        public AssayType Type => AssayType.CellQC;

        public string NameShort => "Cell QC";

        public string NameLong => "Cell Quality Control";

        public string IconPath => "/Resources/Images/assay_cellqc.png";

        /// <summary>
        /// Same file as CellQCAnalysisInfo.IconPath.
        /// </summary>
        public string IconPathSmall => "/Resources/Images/assay_cellqc_small.png";

        public string Description => string.Empty;

        public AnalysisType DefaultAnalysis => AnalysisType.CellQC;
    }
}
